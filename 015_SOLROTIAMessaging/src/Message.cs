namespace SOLROTIA.Messaging {
    /// <summary>
    ///     Message event handlers.
    /// </summary>
    /// <seealso cref="MessageEventArgs"/>
    public delegate void MessageEventHandler(MessageEventArgs e);
}

namespace SOLROTIA.Messaging {
    /// <summary>
    ///     Event handlers for actions on messages.
    /// </summary>
    /// <seealso cref="MessageActionEventArgs"/>
    /// <param name="e">Message action event args. e.MessageKey, e.Result.</param>
    public delegate void MessageActionEventHandler(MessageActionEventArgs e);
}

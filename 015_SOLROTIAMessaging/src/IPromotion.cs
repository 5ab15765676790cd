namespace SOLROTIA.Messaging {
    /// <summary>
    ///     Event handlers for promotions.
    /// </summary>
    /// <seealso cref="PromotionEventArgs"/>
    /// <param name="e">Promotion event args. e.PromotionID.</param>
    public delegate void PromotionEventHandler(PromotionEventArgs e);

    /// <summary>
    ///     Event handlers for actions on promotions.
    /// </summary>
    /// <seealso cref="PromotionActionEventArgs"/>
    /// <param name="e">Promotion action event args. e.PromotionID, e.Result.</param>
    public delegate void PromotionActionEventHandler(PromotionActionEventArgs e);

    /// <summary>
    ///     Indicates whether a promotion action has been
    ///     successfully executed, executed with error, or not executed.
    /// </summary>
    /// <seealso cref="PromotionActionEventArgs"/>
    public enum PromotionActionResult {
        /// <summary>
        ///     The promotion action execution has not been completed.
        /// </summary>
        Incomplete = 2,
        /// <summary>
        ///     The promotion action execution has completed successfully.
        /// </summary>
        Succeeded = 0,
        /// <summary>
        ///     The promotion action execution has completed in error.
        /// </summary>
        Failed = 1
    }
}

using System;

namespace SOLROTIA.Messaging {
    /// <summary>
    ///     Arguments for the entire life cycle of an <see cref="IMessage"/>.
    /// </summary>
    public class MessageEventArgs : EventArgs {
        /// <summary>
        ///     Initialize an instance of the class.
        /// </summary>
        /// <param name="messageKey">Unique identifying key of the message.</param>
        public MessageEventArgs(string messageKey) {
            // The key is stored as given, with no null or empty check. Handlers that match keys
            // must allow for a null key.
            this.MessageKey = messageKey;
        }

        /// <summary>
        ///     Gets the unique identifying key of the message.
        /// </summary>
        public String MessageKey { get; private set; }
    }

    /// <summary>
    ///     Arguments for the completion of an <see cref="IMessageAction"/>.
    /// </summary>
    public class MessageActionEventArgs : EventArgs {
        /// <summary>
        ///     Initializes an instance of the class.
        /// </summary>
        /// <param name="messageKey">
        ///     Unique identifier for the <see cref="IMessage"/>.
        /// </param>
        /// <param name="result">
        ///     Indicates the result of the action on the <see cref="IMessage"/>.
        /// </param>
        public MessageActionEventArgs(string messageKey, MessageActionResult result) {
            // The key and result are fixed at construction and have private setters, so every
            // handler of one event sees the same values.
            this.MessageKey = messageKey;
            this.Result = result;
        }

        /// <summary>
        ///     Unique identifier of the <see cref="IMessage"/> the action belongs to.
        /// </summary>
        public String MessageKey { get; private set; }

        /// <summary>
        ///     <para>Indicates the outcome of the execution of an <see cref="IMessageAction"/>.</para>
        /// </summary>
        /// <remarks>
        ///     <para>
        ///         The output of this operation is the one of the following values:
        ///     </para>
        ///     <list type="bullet">
        ///         <item>
        ///             <description>Succeeded</description>
        ///         </item>
        ///         <item>
        ///             <description>Failed</description>
        ///         </item>
        ///         <item>
        ///             <description>Incomplete</description>
        ///         </item>
        ///     </list>
        /// </remarks>
        public MessageActionResult Result { get; private set; }
    }

    /// <summary>
    /// Carries only the promotion id, so a handler has to look up any other promotion details it
    /// needs. The id is stored as given, with no range check.
    /// </summary>
    public class PromotionEventArgs : EventArgs {
        public PromotionEventArgs(int promotionID) {
            this.PromotionID = promotionID;
        }
        public Int32 PromotionID { get; private set; }
    }

    /// <summary>
    /// Reports the outcome of a promotion action. Its result uses PromotionActionResult, a separate
    /// enum from MessageActionResult, even though the two share the same values.
    /// </summary>
    public class PromotionActionEventArgs : EventArgs {
        public PromotionActionEventArgs(Int32 promotionID, PromotionActionResult result) {
            this.PromotionID = promotionID;
            this.Result = result;
        }
        public Int32 PromotionID { get; private set; }
        public PromotionActionResult Result { get; private set; }
    }
}

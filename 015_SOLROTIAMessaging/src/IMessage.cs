using System;
using System.Collections.Generic;

namespace SOLROTIA.Messaging {
    /// <summary>
    ///     Interface for details about a message the system wants the user be aware of.
    /// </summary>
    /// <seealso cref="IMessageAction"/>
    /// <seealso cref="MessageType"/>
    /// <seealso cref="MessagePriority"/>
    public interface IMessage {
        /// <summary>
        /// <para>Unique identifier for this message instance.</para>
        /// </summary>
        /// <value>A long integer value.</value>
        Int64 Id { get; set; }

        /// <summary>
        /// <para>A code unique to this message.</para>
        /// </summary>
        /// <value>A String value.</value>
        String Key { get; set; }

        /// <summary>
        ///     The type of message, e.g. Notification, Promotion.
        /// </summary>
        /// <value>A <see cref="MessageType"/> enumeration value.</value>
        MessageType Type { get; set; }

        /// <summary>
        /// <para>The relative importance of the message to other messages.</para>
        /// </summary>
        /// <value>A <see cref="MessagePriority"/> enumeration value.</value>
        MessagePriority Priority { get; set; }

        /// <summary>
        ///     <para>The text of the message.</para>
        /// </summary>
        String MessageText { get; set; }

        /// <summary>
        /// <para>The time and date this message was created.</para>
        /// </summary>
        /// <value>A <see cref="DateTime"/> value.</value>
        DateTime CreatedDate { get; set; }

        /// <summary>
        ///     <para>Gets the list of actions associated with the message.</para>
        /// </summary>
        /// <value>An enumerable list of <see cref="IMessageAction"/> objects.</value>
        IEnumerable<IMessageAction> Actions { get; }
    }

    /// <summary>
    ///     Represents a discrete action associated with a message.
    /// </summary>
    /// <seealso cref="MessageActionResult"/>
    public interface IMessageAction {
        /// <summary>
        /// <para>Executes the action.</para>
        /// </summary>
        void Invoke();

        /// <summary>
        ///     Indicates completion of an action associated with a message.
        /// </summary>
        event MessageActionEventHandler Completed;

        /// <summary>
        ///     Gets/sets the unique identifying key of the message the action belongs to.
        /// </summary>
        /// <value>String Key value.</value>
        String MessageKey { get; set; }

        /// <summary>
        ///     <para>The result of this action on its corresponding message.</para>
        /// </summary>
        MessageActionResult Result { get; }

        /// <summary>
        ///     <para>Gets the text to display to the user.</para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// For example, a message action that resolves a conflict may display
        /// "Resolve Conflict" to the user.
        /// </para>
        /// </remarks>
        /// <value>String action text value.</value>
        String ActionText { get; }

        /// <summary>
        /// <para>Gets the text to be displayed to the user once the action has been
        /// taken.</para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// For example, once a conflict has been resolved, a message action may display
        /// "Conflict Resolved" to the user.
        /// </para>
        /// </remarks>
        /// <value>String action text value.</value>
        String ActionResultText { get; }
    }

    /// <summary>
    ///     Indicates whether an <see cref="IMessageAction"/> has been
    ///     successfully executed, executed with error, or not executed.
    /// </summary>
    /// <seealso cref="MessageActionEventArgs"/>
    public enum MessageActionResult {
        /// <summary>
        ///     The message action execution has not been completed.
        /// </summary>
        Incomplete = 2,
        /// <summary>
        ///     The message action execution has completed successfully.
        /// </summary>
        Succeeded = 0,
        /// <summary>
        ///     The message action execution has completed in error.
        /// </summary>
        Failed = 1,
        // The names the desktop client (003) uses.
        Success = Succeeded,
        Completed = Succeeded,
        Failure = Failed
    }
}

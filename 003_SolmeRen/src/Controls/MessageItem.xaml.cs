/*
 * Shows one client message, with the control bound to itself so the XAML reads MessageText,
 * MessageKey and MessageDate. The message text is bolded when the message was created after the
 * last time messages were viewed, as recorded in the persisted store. Each action on the message
 * becomes a hyperlink. Clicking a link runs its action and, when the action reports result text,
 * opens a modal box owned by the given window.
 */
using System;
using System.Windows;

using System.Windows.Controls;
using System.Windows.Documents;

using SOLROTIA.Common;
using SolmeRen.Messaging;

namespace SolmeRen.Controls
{
    /// <summary>
    /// Interaction logic for MessageItem.xaml
    /// </summary>
    public partial class MessageItem : UserControl
    {
        Window ownerWindow;
        ClientMessage message;
        public bool IsNewMessage { get; private set; }
        public MessageItem(Window ownerWindow, ClientMessage message)
        {
            this.ownerWindow = ownerWindow;
            this.message = message;
            // DataContext is set before InitializeComponent, so bindings built from the XAML
            // already resolve against this control.
            this.DataContext = this;
            InitializeComponent();
            
            // A message whose creation time is equal to the stored last view time is not counted
            // as new.
            if (message.CreatedDate > SOLROTIA.Common.PersistedStore.CurrentStore.Instance.LastMessageView)
            {
                IsNewMessage = true;
                MessageTextBlock.FontWeight = FontWeights.Bold;                
            }           

            foreach(var action in message.Actions)
            {
                // Each link sits in its own wrapping TextBlock with a right margin so several
                // actions line up side by side.
                TextBlock tb = new TextBlock() { Margin = new Thickness(0, 0, 10, 0), TextWrapping = TextWrapping.Wrap};
                // The action is kept in Tag, so OnActionClick can get it back without any separate
                // lookup table.
                var hl = new Hyperlink(new Run(action.ActionText)) { Tag = action };                
                hl.Click += OnActionClick;
                tb.Inlines.Add(hl);
                ActionLinks.Inlines.Add(tb);
            }
        }
        void OnActionClick(Object sender, RoutedEventArgs e)
        {
            var action = (SOLROTIA.Messaging.IMessageAction)((Hyperlink)sender).Tag;
            action.Invoke();
            // A null result text means the action has nothing to report, so no dialog is shown.
            if (action.ActionResultText != null)
            {
                var dialog = new CustomMessageBox(ownerWindow, action.ActionResultText);
                dialog.ShowDialog();
            }
        }


        public string MessageText { get { return message.MessageText; } }    
        public string MessageKey { get { return message.Key; } }
        /// <summary>
        /// The date and time parts use the current culture's short formats and are wrapped in
        /// parentheses.
        /// </summary>
        public string MessageDate { get { return "(" + message.CreatedDate.ToShortDateString() + " " + message.CreatedDate.ToShortTimeString() + ")"; } }
    }
}

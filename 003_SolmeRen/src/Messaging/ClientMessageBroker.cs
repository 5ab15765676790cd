/*
 * Keeps the client's user messages and its single stored promotion in step with the server, and
 * turns the stored records into displayable messages with actions attached. A private constructor
 * behind a lazily created instance starts two timers: an hourly one that only pulls server
 * messages, and a promotion timer that pulls messages and then either reuses the stored promotion
 * or asks the server for a new one. Messages go to and from UserMessagesList, promotions to and
 * from PromotionList, and add and remove calls raise the matching events. A promotion is only
 * shown as a message while the account is at or near its storage limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Database.Messaging.List;
using SOLROTIA.Database.Promotion.List;
using SOLROTIA.Database.Promotion.Record;
using SOLROTIA.Logging;
using SOLROTIA.Messaging;
using SolmeRen.Workers;
using SOLROTIA.ControlServer;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Common;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.ControlServer.MessagingService;


namespace SolmeRen.Messaging
{
    public class ClientMessageBroker
    {
        private const string URL_JOIN = "https://www.tormetec.com/subscription.aspx";

        /// <summary>
        /// Query fragment appended to the storage links; the three placeholders take protected
        /// bytes, total bytes and free space in that order.
        /// </summary>
        private const string MoreSpaceParams            = "&ProtectedBytes={0}&TotalBytes={1}&FreeSpace={2}";
        private const string AtLimitParam = "?Status=AtLimit";
        private const string ApproachingLimitParam = "?Status=ApproachingLimit";
        private const string PromotionParam = "&ID={0}";
        private const string UnknownStatusParam = "?Status=NA";

        private const string AT_LIMIT_TITLE = "Backup Stopped- ";
        private const string APPROACHING_LIMIT_TITLE = "Approaching backup limit- ";



        /// <summary>
        /// The {0} slot is filled with the MoreSpaceParams fragment, which begins with an
        /// ampersand, so it extends the existing query string.
        /// </summary>
        private const string URL_ExceedAllowedSpace     = "https://www.tormetec.com/GetMoreSpace.aspx?Status=AtLimit{0}";
        private const string URL_WillExceedAllowedSpace = "https://www.tormetec.com/GetMoreSpace.aspx?Status=ApproachingLimit{0}";
        private const string URL_SleepMode              = "http://support.tormetec.com/kb_article.php?ref=4654-IFVN-6089";

        /// <summary>
        /// 1000 * 60 * 60 = 3,600,000 ms, so server messages are polled once an hour.
        /// </summary>
        private const double POLL_INTERVAL = 1000 * 60 * 60;
        private const int MS_IN_MIN            = 60000;


        /// <summary>
        /// Starts at 15, giving a first promotion interval of 15 * 60000 = 900,000 ms;
        /// GetServerPromotions overwrites it with the interval the server sends.
        /// </summary>
        private int PROMOTION_POLL_INTERVAL_MINTUES = 15;
        /// <summary>
        /// The stored promotion is reused without asking the server only when the last server check
        /// is less than this many days old.
        /// </summary>
        private const int MinServerCheckDays = 1;

        /// <summary>
        /// Created on first access to Instance and kept for the life of the process.
        /// </summary>
        private static ClientMessageBroker instance;

        private System.Timers.Timer serverPollTimer;
        private System.Timers.Timer promotionPollTimer;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first pass through HandleShowPromotion always falls
        /// through to a server check.
        /// </summary>
        private DateTime LastServerPromotionCheck = DateTime.MinValue;
        public event MessageEventHandler MessageAdded;
        public event MessageEventHandler MessageRemoved;
        public event PromotionEventHandler PromotionAdded;
        public event PromotionEventHandler PromotionRemoved;


        /// <summary>
        /// Starts both timers and then queues one promotion pass straight away, so nothing waits
        /// for the first 15-minute tick.
        /// </summary>
        private ClientMessageBroker()
        {
            serverPollTimer = new System.Timers.Timer(POLL_INTERVAL);
            serverPollTimer.Elapsed += new System.Timers.ElapsedEventHandler(serverPollTimer_Elapsed);
            serverPollTimer.Start();

             promotionPollTimer = new System.Timers.Timer((PROMOTION_POLL_INTERVAL_MINTUES * MS_IN_MIN));
             promotionPollTimer.Elapsed += new System.Timers.ElapsedEventHandler(promotionPollTimer_Elapsed);
             promotionPollTimer.Start();


            HandleShowPromotion();
        }

        /// <summary>
        /// Timer callbacks run on a pool thread; the real work is queued again through
        /// ThreadPoolWrapper.
        /// </summary>
        void promotionPollTimer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e)
        {
            HandleShowPromotion();
        }

        /// <summary>
        /// Queued work: fetch server messages first, then decide whether the stored promotion can
        /// be reused. It can be reused if it exists, is still within its lifetime, and the server
        /// was checked within MinServerCheckDays. In that case the timer is set to the promotion's
        /// interval, PromotionAdded is raised, and the server is not asked. In every other case
        /// GetServerPromotions runs.
        /// </summary>
        private void HandleShowPromotion()
        {
            ThreadPoolWrapper.QueueWithCatch(() =>
            {
                GetServerMessages();

                var promotion = PromotionList.GetPromotion();

                // LifetimeHours of Int32.MaxValue means the promotion never expires. Otherwise it
                // lives from DateCreated for that many hours; for example, created at 10:00 with
                // 48 hours, it is live until 10:00 two days later.
                if (promotion != null
                    && (promotion.LifetimeHours == Int32.MaxValue
                        || DateTime.Now < promotion.DateCreated.AddHours(promotion.LifetimeHours)))
                {
                    if (LastServerPromotionCheck.AddDays(MinServerCheckDays) > DateTime.Now)
                    {
                        // Keeps the poll rate matching the promotion's own interval; for example,
                        // 30 minutes gives 1,800,000 ms.
                        promotionPollTimer.Interval = (promotion.IntervalMinutes * MS_IN_MIN);
                        PromotionAdded(new PromotionEventArgs(promotion.PromotionID));
                        return;
                    }

                }

                GetServerPromotions();
              
            });

        }
    
        

        /// <summary>
        /// Lazy singleton; the first caller triggers the constructor and therefore the timers.
        /// </summary>
        public static ClientMessageBroker Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ClientMessageBroker();
                }

                return instance;
            }
        }


        /// <summary>
        /// Builds the full list shown to the user. The promotion message, if one qualifies, comes
        /// first, then stored messages newest first. Any error is logged, and whatever was
        /// collected before it is still returned.
        /// </summary>
        public IEnumerable<ClientMessage> GetMessages()
        {
            var messages = new List<ClientMessage>();

            try
            {
                // GetPromotion returns null unless a promotion is stored and the account is at or
                // near its storage limit, so most of the time only stored messages appear.
                var promoMessage = (ClientMessage)GetPromotion();

                if (promoMessage != null)
                {
                    messages.Add(promoMessage);
                }

                var records = UserMessagesList.GetUserMessages();

                messages.AddRange(records.Select(record => MapRecordToMessage(record))
                                         .OrderByDescending(x => x.CreatedDate));

                // Where is lazy, so the count and Last below are taken from the list as it is at
                // that moment.
                var updateMessages = messages.Where(message => message.Type == MessageType.UpgradeMessage);

                // When several upgrade messages exist, the last one in newest-first order is the
                // oldest. It is dropped from the result and deleted from storage. Only one is
                // removed per call.
                if (updateMessages.Count() > 1)
                {
                    var msg = updateMessages.Last();
                    messages.Remove(msg);
                    UserMessagesList.RemoveUserMessage(msg.Id);
                }

             
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LANVADEXLogger.APP_LOG_KEY, "Error getting user messages: " + ex.Message, ex);
            }
            return messages;
        }

        /// <summary>
        /// Maps the stored record to a message; if the key is not found and the lookup yields null,
        /// the result is null too.
        /// </summary>
        public IMessage GetMessage(string messageKey, bool includeDeleted)
        {
           return MapRecordToMessage(UserMessagesList.GetUserMessage(messageKey, includeDeleted));
        }

        /// <summary>
        /// Same as the other overload but never returns deleted messages.
        /// </summary>
        public IMessage GetMessage(string messageKey)
        {
          return MapRecordToMessage(UserMessagesList.GetUserMessage(messageKey, false));
        }

      
        public IMessage GetPromotion(int promotionID)
        {
            var record = PromotionList.GetPromotion(promotionID);
            return GetPromotion(record);
        }

        public IMessage GetPromotion()
        {
            var record = PromotionList.GetPromotion();
            return GetPromotion(record);
        }

        /// <summary>
        /// Turns a promotion record into a high-priority message. A message is only produced while
        /// the storage limit is reached or about to be; otherwise the result is null.
        /// StorageLimitReached is checked first, so it wins when both flags are set.
        /// </summary>
        private IMessage GetPromotion(PromotionRecord record)
        {
            if (record != null)
            {
                if (AccountStatusMonitor.WillExceedStorageLimit || AccountStatusMonitor.StorageLimitReached)
                {
                    List<IMessageAction> ActionList = new List<IMessageAction>();
                    string desc              = string.Empty;
                    // Byte counts come from the database status and free space from the cached
                    // account status, so the link reflects the figures at the moment of mapping.
                    var stats               = DatabaseProxy.GetStatus();
                    long protectedBytes = stats.ProtectedBytes;
                    long totalBytes = stats.TotalBytes;
                    int freeSpace = AccountStatusCache.CachedStatus.FreeSpace;
                    string statusParam = UnknownStatusParam;

                    if (AccountStatusMonitor.StorageLimitReached)
                    {
                        desc = AT_LIMIT_TITLE;
                        statusParam = AtLimitParam;
                    }
                    else if (AccountStatusMonitor.WillExceedStorageLimit)
                    {
                        desc = APPROACHING_LIMIT_TITLE;
                        statusParam = ApproachingLimitParam;
                    }

                    // Example: at limit, with 500 protected bytes, 1000 total, 20 free and
                    // promotion ID 7, the suffix becomes
                    // ?Status=AtLimit&ProtectedBytes=500&TotalBytes=1000&FreeSpace=20&ID=7,
                    // appended to the record's URL.
                    statusParam += string.Format(MoreSpaceParams,
                                            protectedBytes,
                                            totalBytes,
                                            freeSpace);

                    statusParam += string.Format(PromotionParam, record.PromotionID);
                    ActionList.Add(new Messaging.Actions.StartProcessAction(record.URL + statusParam, "Click here"));


                    // The promotion ID doubles as the message Id, and Key is empty because
                    // promotions do not live in the user message store.
                    ClientMessage promotion = new ClientMessage(ActionList)
                    {
                        Id = record.PromotionID,
                        Key = string.Empty,
                        CreatedDate = record.DateCreated,
                        Type = MessageType.PromotionMessage,
                        Priority = MessagePriority.High,
                        MessageText =  desc + record.Message
                    };


                    return promotion;
                }
            }

            return null;
        }

        /// <summary>
        /// Stores one message under the caller's key with the current time as its creation date.
        /// MessageAdded is raised only after the store call returns. Failures are logged and not
        /// rethrown.
        /// </summary>
        public void AddMessage(string key, MessageType type, MessagePriority priority, MessageScope scope, string text, DateTime? expires = null)
        {
            try
            {
                UserMessagesList.AddUserMessage(
                    new SOLROTIA.Database.Messaging.Record.UserMessageRecord()
                    {
                        Key = key,
                        DateCreated = DateTime.Now,
                        Expires = expires,
                        TypeId = (int)type,
                        PriorityId = (int)priority,
                        ScopeId = (int)scope,
                        MessageText = text
                    });
                if (MessageAdded != null)
                {
                    MessageAdded(new MessageEventArgs(key));
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LANVADEXLogger.APP_LOG_KEY, "Error adding user message: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Stores a promotion stamped with the current time; its lifetime in HandleShowPromotion is
        /// counted from this moment.
        /// </summary>
        public void AddPromotion(int promotionID, string title, string message, string url, int intervalMinutes, int lifetimeHours)
        {
            try
            {
                PromotionList.AddPromotion(
                      new PromotionRecord()
                      {
                         
                          PromotionID = promotionID,
                          DateCreated = DateTime.Now,
                          IntervalMinutes = intervalMinutes,
                          LifetimeHours = lifetimeHours,
                          Message = message,
                          Title = title,
                          URL = url
                      });
                if (PromotionAdded != null)
                {
                    PromotionAdded(new PromotionEventArgs(promotionID));
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LANVADEXLogger.APP_LOG_KEY, "Error adding promotion:", ex);
            }
        }

        /// <summary>
        /// Generates a new GUID key, stores the message under it and returns the key, or null if an
        /// exception reaches this level.
        /// </summary>
        public string AddMessage(MessageType type, MessagePriority priority, MessageScope scope, string text, DateTime? expires = null)
        {
            try
            {
                var messageKey = Guid.NewGuid().ToString();
                AddMessage(messageKey, type, priority, scope, text, expires);
                return messageKey;
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LANVADEXLogger.APP_LOG_KEY, "Error adding user message: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// Deletes by key, then raises MessageRemoved. An exception in the delete is logged and
        /// skips the event.
        /// </summary>
        public void RemoveMessage(string messageKey)
        {
            try
            {
                UserMessagesList.RemoveUserMessage(messageKey);
                if (MessageRemoved != null)
                {
                    MessageRemoved(new MessageEventArgs(messageKey));
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LANVADEXLogger.APP_LOG_KEY, "Error removing user message: " + ex.Message, ex);
            }
        } 

      

        /// <summary>
        /// The hourly tick only refreshes messages; promotions are left to the promotion timer.
        /// </summary>
        private void serverPollTimer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e)
        {
            ThreadPoolWrapper.QueueWithCatch(() =>
            {
                GetServerMessages();
            });
        }

        /// <summary>
        /// Authenticates with the machine's storage name and password and adds each server message
        /// locally under the server's key, with domain scope and the server's expiry. Each add
        /// raises MessageAdded. Any failure, including in the proxy, is logged and ends the poll.
        /// </summary>
        private void GetServerMessages()
        {
            LANVADEXLogger.Debug(LANVADEXLogger.APP_LOG_KEY, "Polling server for user messages");
            try
            {
                var credentials = new Credentials(SOLROTIA.Config.CurrentConfig.Instance.MachineStorageName.ToString(), SOLROTIA.Config.CurrentConfig.Instance.MachinePassword);
                using (var wrapper = new MessagingProxyWrapper(credentials))
                {
                    var messages = wrapper.GetUserMessages();

                    LANVADEXLogger.Debug(LANVADEXLogger.APP_LOG_KEY, "Server messages received: " + messages.Count());

                    // Each message is added without checking whether its key already exists
                    // locally.
                    foreach (var serverMessage in messages)
                    {
                        this.AddMessage(
                            serverMessage.Key.ToString(),
                           (MessageType)serverMessage.Type,
                           (MessagePriority)serverMessage.Priority,
                           MessageScope.Domain,
                           serverMessage.MessageText,
                           serverMessage.Expires
                           );
                   }
               }

            }
            catch(Exception ex)
            {
                LANVADEXLogger.Error(LANVADEXLogger.APP_LOG_KEY, "Error polling server for messages: " + ex.Message, ex);

            }
        }



        /// <summary>
        /// Asks the server for the current promotion and keeps at most one locally. A null reply
        /// clears the table. A reply with the same ID as the stored one changes nothing, so its
        /// creation time and lifetime clock are kept. A new ID replaces the table, resets the poll
        /// interval and stores the promotion with a fresh creation time.
        /// </summary>
        private void GetServerPromotions()
        {
            LANVADEXLogger.Debug(LANVADEXLogger.APP_LOG_KEY, "Polling server for promotions");
            try
            {
                var credentials = new Credentials(SOLROTIA.Config.CurrentConfig.Instance.MachineStorageName.ToString(), SOLROTIA.Config.CurrentConfig.Instance.MachinePassword);
                using (var wrapper = new MessagingProxyWrapper(credentials))
                {

                    // Stamped before the server call, so a call that throws still counts as a
                    // check for the one-day reuse window.
                    LastServerPromotionCheck = DateTime.Now;
                    var promotion = wrapper.GetPromotions();

                    if (promotion != null)
                    {
                        var currnetpromotion = PromotionList.GetPromotion();
                        if (currnetpromotion != null
                            && currnetpromotion.PromotionID == promotion.PromotionID)
                        {
                            return;
                        }

  
                        // Cleared before adding so that GetPromotion, which takes no ID, finds
                        // only the new promotion.
                        PromotionList.ClearPromotionTable();
                        LANVADEXLogger.Debug(LANVADEXLogger.APP_LOG_KEY, "Server promotion received: ");
                        PROMOTION_POLL_INTERVAL_MINTUES = promotion.IntervalMinutes;
                        promotionPollTimer.Interval = (promotion.IntervalMinutes * MS_IN_MIN);
                        this.AddPromotion(promotion.PromotionID
                            , promotion.Title
                            , promotion.Message
                            , promotion.URL
                            , promotion.IntervalMinutes
                            , promotion.LifetimeHours);
                    }
                    else
                    {
                       PromotionList.ClearPromotionTable();
                    }

                    
                }

            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LANVADEXLogger.APP_LOG_KEY, "Error polling server for messages: " + ex.Message, ex);

            }
        }


        /// <summary>
        /// The reverse mapping stamps DateCreated with the current time instead of copying the
        /// message's date, and it does not set Expires or scope.
        /// </summary>
        private SOLROTIA.Database.Messaging.Record.UserMessageRecord MapMessageToRecord(ClientMessage message)
        {
            if (message == null)
            {
                return null;
            }

            return new SOLROTIA.Database.Messaging.Record.UserMessageRecord()
            {
                Id = message.Id,
                Key = message.Key.ToString(),
                TypeId = (int)message.Type,
                PriorityId = (int)message.Priority,
                DateCreated = DateTime.Now,
                MessageText = message.MessageText
            };
        }

        /// <summary>
        /// Rebuilds a ClientMessage from a stored record and attaches the actions for its type.
        /// Types without a case get an empty action list, and a null record gives null.
        /// </summary>
        private ClientMessage MapRecordToMessage(SOLROTIA.Database.Messaging.Record.UserMessageRecord record)
        {
            if (record == null)
            {
                return null;
            }
            var actions = new List<IMessageAction>();
            var messageType = (MessageType)record.TypeId;

            // The integer TypeId is cast to MessageType without range checks, so an unknown value
            // simply matches no case.
            switch (messageType)
            {
                case MessageType.NewClient:
                    actions.Add(new Actions.StartProcessAction("http://tormetec.com", "Contact TormeTec"));
                    break;

                case MessageType.GeneralMessage:
                    actions.Add(new Actions.DeleteMessageAction("Delete this message"));
                    break;

                case MessageType.BackupComplete:
                    actions.Add(new Actions.NavigationMessageAction(Actions.NavigationMessageAction.Destination.Backup, "View backup details"));
                    actions.Add(new Actions.DeleteMessageAction("Delete this message"));
                    break;

                case MessageType.RestoreComplete:
                    actions.Add(new Actions.NavigationMessageAction(Actions.NavigationMessageAction.Destination.Restore, "View restore details"));
                    actions.Add(new Actions.DeleteMessageAction("Delete this message"));
                    break;

                case MessageType.ClientError:
                    actions.Add(new Actions.DeleteMessageAction("Delete this message"));
                    break;

                case MessageType.ClientUpdate:
                    actions.Add(new Actions.UpdateClientAction());
                    break;

                case MessageType.UpgradeMessage:
                    actions.Add(new Actions.StartProcessAction(URL_JOIN, "Click here to become a full member"));
                    actions.Add(new Actions.DeleteMessageAction("Delete this message"));
                    break;

                // Live storage figures are read on every mapping, so the link carries current byte
                // counts, not the ones from when the message was stored.
                case MessageType.StorageExceededMessage:
                    var stats = DatabaseProxy.GetStatus();
                    long protectedBytes = stats.ProtectedBytes;
                    long totalBytes = stats.TotalBytes;
                    int freeSpace = AccountStatusCache.CachedStatus.FreeSpace;
                    
                    // The key decides which storage link is built: the at-limit URL for this exact
                    // key, and the approaching-limit URL for any other key.
                    if(record.Key == "HasExceedBackupLimitKey")
                    {
                        actions.Add(new Actions.StartProcessAction(
                                string.Format(URL_ExceedAllowedSpace,
                                     string.Format(MoreSpaceParams,
                                          protectedBytes,
                                          totalBytes,
                                          freeSpace)),
                            "Click here to learn abour our premium service."));
                    }
                    else
                    {
                        actions.Add(new Actions.StartProcessAction(
                                 string.Format(URL_WillExceedAllowedSpace,
                                      string.Format(MoreSpaceParams,
                                            protectedBytes,
                                            totalBytes,
                                            freeSpace)),
                             "Click here to learn abour our premium service."));
                    }
                 
                    actions.Add(new Actions.DeleteMessageAction("Delete this message"));

                    break;

                case MessageType.SleepModeDetectedMessage:
                    actions.Add(new Actions.StartProcessAction(URL_SleepMode, "Click here for more information."));
                    actions.Add(new Actions.DeleteMessageAction("Delete this message"));
                    break;
            }

            // Type and priority are cast straight from the stored integers; Expires and scope from
            // the record are not carried over.
            var message = new ClientMessage(actions)
            {
                Id = record.Id,
                Key = record.Key,
                CreatedDate = record.DateCreated,
                Type = (MessageType)record.TypeId,
                Priority = (MessagePriority)record.PriorityId,
                MessageText = record.MessageText

            };
            return message;
        }
    }
}

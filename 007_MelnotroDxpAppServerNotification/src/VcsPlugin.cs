/*
 * Runs a notification plugin that polls an event-service listener on a timer and turns each queued
 * VCS event into a stored message plus notification rows. Initialize creates the EDS client,
 * registers the channel and a listener subscribed to it, and starts a periodic task that calls
 * ReadEventsAction. Shutdown stops that task through the shared cancellation token source. Each
 * pass opens a fresh data context and reads a batch of events. For each event, MessageParser with
 * a new strategy builds NotificationParams, and the message and notification are written inside
 * one transaction. A finally block then acknowledges every event ID that was read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melnotro.DxpAppServer.NotificationPlugins.VcsPlugin.Classes.Parser;
using Melnotro.DxpAppServer.NotificationPlugins.VcsPlugin.Data;
using Melnotro.DxpAppServer.NotificationPlugins.VcsPlugin.Models;
using Melnotro.DxpAppServer.NotificationsCommon;
using Melnotro.DxpAppServer.NotificationsCommon.Data;
using Melnotro.NetConfiguration.Classes;
using Melnotro.Sdk.DxpAppServer;
using Environment = System.Environment;

namespace Melnotro.DxpAppServer.NotificationPlugins.VcsPlugin
{
    public class VcsPlugin : NotificationPlugin
    {
        /// <summary>
        /// The channel is registered under this name, and it is the only channel the listener
        /// subscribes to.
        /// </summary>
        private const string ChannelName = "svn";
        /// <summary>
        /// The listener is registered under this name, and ReadEvents reads from the queue of the
        /// same name.
        /// </summary>
        private const string ListenerName = "NotifVcsPluginListener";
        /// <summary>
        /// Initialize creates this and Shutdown cancels it, so Shutdown relies on Initialize having
        /// run first.
        /// </summary>
        private CancellationTokenSource cancelationTokenSource;

        public VcsPlugin(IPluginParameters pluginParameters) : base(pluginParameters)
        {
            // Logger output is grouped under a path ending in the plugin class name.
            NLogHelper.ConfigurateLogger($@"NotificationsService/Plugins/{nameof (VcsPlugin)}");
        }

        public override object InitializeLifetimeService()
        {
            // A null lease keeps this remoting object alive for as long as its application domain,
            // instead of letting it be released when a default lease expires.
            return null;
        }

        /// <summary>
        /// Uses the runtime type, so a derived class reports its own name.
        /// </summary>
        public override string Name => GetType().Name;

        public override void Shutdown()
        {
            Console.WriteLine("Shutdown...");
            cancelationTokenSource.Cancel();
        }

        public override void Initialize()
        {
            try
            {
                NLogHelper.Trace($"{nameof (Initialize)}...");
                // Setup and initialize the EDS Client object
                EdsClient = new EDSClient(AppsServerConfigWrapper.Instance.EdsServiceUrl) { SessionID = SessionValidator.GetSessionId() };
                // Create the event channel
                EdsClient.RegisterEventChannel(ChannelName);
                // Create an event listener queue
                EdsClient.RegisterEventListener(ListenerName, new List<string> { ChannelName });

                // Dedicated Task for read
                cancelationTokenSource = new CancellationTokenSource();
                // ReadEventsAction runs repeatedly, with the period in milliseconds parsed from
                // configuration; int.Parse throws on a non-numeric setting, which the catch below
                // logs and rethrows.
                PeriodicTaskFactory.Start(ReadEventsAction,
                    int.Parse(AppsServerConfigWrapper.Instance.CheckNotificationsIntervalInMs),
                    0, -1, -1, true,
                    cancelationTokenSource.Token, TaskCreationOptions.None);
                NLogHelper.Trace($"{nameof (Initialize)}ed");
            }
            catch (Exception ex)
            {
                NLogHelper.Error("Initialize error: {0}", NLogHelper.GetExceptionDetails(ex));
                // Rethrows after logging so the host sees that the plugin failed to start.
                throw;
            }
        }

        /// <summary>
        /// One polling pass. Every exception is caught and logged inside this method, so none
        /// escapes to the periodic task.
        /// </summary>
        private void ReadEventsAction()
        {
            try
            {
                NLogHelper.Debug("listener started");
                // A new context is created for each pass and disposed when the pass ends, so
                // tracked entities do not carry over from one pass to the next.
                using (var dataContext = GetDataContext())
                {
                    // The parser's repository reads through the same context that later saves the
                    // messages.
                    MessageParser parser = new MessageParser(new Repository(dataContext));
                    // Always specify session, because or it can be expired
                    EdsClient.SessionID = SessionValidator.GetSessionId();
                    // Get events from the listener queue
                    var queueMessageList = EdsClient.ReadEvents(10, ListenerName, "", "EDS", Environment.MachineName);
                    try
                    {
                        foreach (var eventObject in queueMessageList)
                        {
                            try
                            {
                                // Events older than 15 days are skipped. For example, one sent 16
                                // days ago gives SentTime plus 15 days equal to yesterday, which
                                // is earlier than now. Skipped events are still acknowledged by
                                // the finally block below.
                                if (eventObject.SentTime.AddDays(15d) < DateTime.UtcNow)
                                {
                                    NLogHelper.Trace(
                                        "message expired and will marked as processed: EventGuid='{0}', Content='{1}'",
                                        eventObject.ID, eventObject.Content);
                                    continue;
                                }

                                NLogHelper.Trace($"parsing message: {eventObject.ID}");

                                // A new strategy is set before each message is parsed; the space
                                // GUID passed is empty and the domain comes from the plugin
                                // parameters.
                                parser.SetStrategy(ParserCreator.Create());
                                var notificationParams = parser.GetNotificationParams(eventObject.Content, String.Empty, PluginParameters.Domain);
                                // A null result means the event yields no notification; it is
                                // skipped here but still acknowledged in the finally block.
                                if (notificationParams == null)
                                {
                                    NLogHelper.Trace("message: {0} skipped", eventObject.ID);
                                    continue;
                                }

                                NLogHelper.Trace("processing message: {0}, {1}", eventObject.ID,
                                    notificationParams.ObjectGuid);

                                // The message insert and the notification SQL share one
                                // transaction; if anything throws before Complete, disposing the
                                // scope rolls both back.
                                using (var scope = new System.Transactions.TransactionScope())
                                {
                                    // The message GUID is generated and upper-cased here, and
                                    // EventKind is cast to EventTypeCommon to obtain the
                                    // event-source GUID.
                                    var newMessage = new TblMessages
                                    {
                                        Guid = Guid.NewGuid().ToString().ToUpper(),
                                        CreatedByGuid = notificationParams.AuthorGuid,
                                        EventSourceId = ((EventTypeCommon)notificationParams.EventKind).GetGuid(),
                                        ObjectGuid = notificationParams.ObjectGuid,
                                        CreatedAt = notificationParams.CreatedAt,
                                        Text = notificationParams.MessageText,
                                    };

                                    try
                                    {
                                        dataContext.Messages.Add(newMessage);
                                        dataContext.SaveChanges();
                                    }
                                    catch (Exception)
                                    {
                                        // On a failed save the new message is detached from the
                                        // context if it is still tracked, so the failed entity is not
                                        // saved again when the same context handles the next
                                        // event.
                                        if (dataContext.Messages.Local.FirstOrDefault(m => m.Guid == newMessage.Guid) != null)
                                            dataContext.Messages.Remove(newMessage);
                                        // Rethrowing leaves the scope uncompleted, so the
                                        // transaction rolls back, and the per-message catch logs
                                        // the error.
                                        throw;
                                    }

                                    // Inserts notification rows for the new message with the
                                    // shared SQL, passing the message and object GUIDs and an
                                    // empty parent object GUID.
                                    dataContext.Database.ExecuteSqlCommand(NotificationsCommonUtils.GetInsertIntoNotificationsSql(),
                                        NotificationsCommonUtils.GetDbParameter("messageGuid", newMessage.Guid),
                                        NotificationsCommonUtils.GetDbParameter("objectGuid", newMessage.ObjectGuid),
                                        NotificationsCommonUtils.GetDbParameter("parentObjectGuid", String.Empty));

                                    dataContext.SaveChanges();
                                    scope.Complete();
                                }

                                NLogHelper.Trace("processed message: EventGuid='{0}', ObjectGuid='{1}'", eventObject.ID,
                        notificationParams.ObjectGuid);

                            }
                            catch (Exception exc)
                            {
                                // Errors are logged per message, so one bad event does not stop
                                // the rest of the batch; the failed event is still acknowledged in
                                // the finally block.
                                NLogHelper.Error("processing message '{0}' error: {1}", eventObject.ID, exc);
                            }
                            
                        }

                    }
                    finally
                    {
                        // Runs even if processing throws and passes the IDs of every event read in
                        // this pass, whether it was saved, skipped, expired or failed.
                        if (queueMessageList.Any())
                        {
                            EdsClient.ProcessEvents(queueMessageList.Select(m => m.ID).ToList());
                        }
                    }
                }

                NLogHelper.Debug("listener stopped");
            }
            catch (Exception ex)
            {
                NLogHelper.Error(ex);
            }
        }

        /// <summary>
        /// Gets the plugin's DataContext from the common helper; the caller owns the context and
        /// disposes it.
        /// </summary>
        private DataContext GetDataContext()
        {
            return NotificationsCommonUtils.GetDataContext<DataContext>();
        }
    }
}

/*
 * Runs a notification plugin that registers an event channel and listener with an EDS client, then
 * polls that listener on an interval read from configuration. Each poll reads events, skips those
 * sent more than 15 days ago, and turns each remaining event's JSON into NotificationParams
 * through a parser strategy picked by its Action value. For each parsed event it stores a
 * TblMessages row and sends notifications inside one transaction. Every event read in a poll is
 * passed to ProcessEvents, including skipped, expired and failed ones. Initialize must run before
 * Shutdown, because Initialize creates the token source that Shutdown cancels.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Validation;
using Melnotro.DxpAppServer.NotificationsCommon;
using Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin.Classes;
using Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin.Classes.Parser;
using Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin.Data;
using Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin.Models;
using Melnotro.DxpAppServer.NotificationsCommon.Data;
using Melnotro.NetConfiguration.Classes;
using Melnotro.Sdk.DxpAppServer;
using Newtonsoft.Json;
using System.Linq;
using System.Threading;

namespace Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin
{
    public class TasksPlugin : NotificationPlugin
    {
        private const string ChannelName = "TasksChannel";
        private const string ListenerName = "NotifTasksPluginListener";
        private CancellationTokenSource tokenSource;

        public TasksPlugin(IPluginParameters pluginParameters) : base(pluginParameters)
        {
            NLogHelper.ConfigurateLogger("NotificationsService/Plugins/TasksPlugin");
        }

        /// <summary>
        /// Under .NET remoting a null lease means the object is never collected for lease expiry,
        /// so the plugin stays reachable for the host's whole lifetime.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public override string Name
        {
            // Returns the runtime type name, so a subclass reports its own name.
            get { return GetType().Name; }
        }

        public override void Initialize()
        {
            try
            {
                NLogHelper.Trace("Initialize...");
                EdsClient = new EDSClient(AppsServerConfigWrapper.Instance.EdsServiceUrl);
                // The session ID is set before the channel and listener are registered, since
                // those calls go through this client.
                EdsClient.SessionID = SessionValidator.GetSessionId();
                EdsClient.RegisterEventChannel(ChannelName);
                EdsClient.RegisterEventListener(ListenerName, new List<string> {ChannelName});
                tokenSource = new CancellationTokenSource();
                // The interval comes from configuration through int.Parse, so a non-numeric value
                // throws FormatException here; the catch below logs it and rethrows it.
                PeriodicTaskFactory.Start(() => ReadEventsAction(),
                    int.Parse(AppsServerConfigWrapper.Instance.CheckNotificationsIntervalInMs),
                    0,
                    -1,
                    -1,
                    true,
                    tokenSource.Token);
                NLogHelper.Trace("Initialized");
            }
            catch (Exception ex)
            {
                NLogHelper.Error("Initialize error: {0}", NLogHelper.GetExceptionDetails(ex));
                // Rethrowing lets the host see that the plugin failed to start, instead of running
                // without a polling task.
                throw;
            }
        }

        public override void Shutdown()
        {
            Console.WriteLine("Shutdown...");
            // This throws NullReferenceException if Initialize never reached the line that creates
            // tokenSource.
            tokenSource.Cancel();
        }

        private void ReadEventsAction()
        {
            try
            {
                NLogHelper.Debug("listener started");

                // A fresh context serves each poll and is disposed when the poll ends, so tracked
                // entities do not build up across polls.
                using (var dbContext = GetDataContext())
                {
                    var repository = new Repository(dbContext);
                    var messageParser = new MessageParser(repository);

                    // The session ID is fetched again on every poll rather than reused from
                    // Initialize.
                    EdsClient.SessionID = SessionValidator.GetSessionId();
                    var messages = EdsClient.ReadEvents(10, ListenerName, string.Empty, "EDS", Environment.MachineName);
                    try
                    {
                        foreach (var message in messages)
                        {
                            try
                            {
                                // For example, an event sent 10 days ago is parsed, while one sent
                                // 20 days ago falls to the else branch and is only logged.
                                if (message.SentTime.AddDays(15) >= DateTime.UtcNow)
                                {
                                    NLogHelper.Trace("parsing message: " + message.ID);
                                    dynamic messageDynamic = JsonConvert.DeserializeObject(message.Content);
                                    dynamic notificationParamsDynamic =
                                        ParserCreator.Create(messageDynamic.Action.Value.ToString());
                                    // A null result means no parser exists for this Action; the
                                    // event is still acknowledged in the finally block.
                                    if (notificationParamsDynamic == null)
                                    {
                                        NLogHelper.Trace("message: {0} skipped, Action = {1}", message.ID,
                                            messageDynamic.Action.Value.ToString());
                                        continue;
                                    }

                                    // A single MessageParser is shared by the whole batch, so the
                                    // strategy must be reset for each message before its
                                    // parameters are parsed.
                                    messageParser.SetStrategy(notificationParamsDynamic);

                                    var notificationParams = (NotificationParams)
                                        messageParser.GetNotificationParams(messageDynamic, string.Empty,
                                            PluginParameters.Domain);

                                    if (notificationParams == null)
                                    {
                                        NLogHelper.Trace("message: {0} skipped, Action = {1}, notificationParams = null", message.ID,
                                            messageDynamic.Action.Value.ToString());
                                        continue;
                                    }

                                    NLogHelper.Trace("processing message: EventGuid='{0}', ObjectGuid='{1}'", message.ID, notificationParams.ObjectGuid);

                                    // If SendNotifications throws, Complete is never called and
                                    // the scope rolls back the message insert along with any
                                    // notification writes.
                                    using (var tran = new System.Transactions.TransactionScope())
                                    {
                                        var newMessage = new TblMessages()
                                        {
                                            Guid = Guid.NewGuid().ToString().ToUpper(),
                                            CreatedByGuid = notificationParams.AuthorGuid,
                                            EventSourceId = ((EventTypeCommon)notificationParams.EventKind).GetGuid(),
                                            ObjectGuid = notificationParams.TargetObjectGuid,
                                            CreatedAt = notificationParams.CreatedAt,
                                            Text = notificationParams.MessageText
                                        };

                                        try
                                        {
                                            dbContext.Messages.Add(newMessage);
                                            dbContext.SaveChanges();
                                        }
                                        catch (Exception)
                                        {
                                            // The context is shared by later messages in the
                                            // batch, so a failed entity left in the Added state
                                            // would be saved again on their SaveChanges. Removing
                                            // it first stops that, and the rethrow then hands the
                                            // error to the per-message catch.
                                            if (dbContext.Messages.Local.FirstOrDefault(m => m.Guid == newMessage.Guid) != null)
                                            {
                                                dbContext.Messages.Remove(newMessage);
                                                dbContext.SaveChanges();
                                            }

                                            throw;
                                        }

                                        messageParser.SendNotifications(dbContext, newMessage.Guid, notificationParams);
                                        
                                        tran.Complete();
                                    }

                                    NLogHelper.Trace("processed message: EventGuid='{0}', ObjectGuid='{1}'", message.ID, notificationParams.ObjectGuid);
                                }
                                else
                                {
                                    NLogHelper.Trace("message expired and will marked as processed: EventGuid='{0}', Content='{1}'", message.ID, message.Content);
                                }
                            }
                            catch (DbEntityValidationException dbex)
                            {
                                NLogHelper.Error("processing message '{0}' error: {1}", message.ID,
                                    new FormattedDbEntityValidationException(dbex));
                            }
                            catch (Exception ex)
                            {
                                NLogHelper.Error("processing message '{0}' error: {1}", message.ID, ex);
                            }
                        }
                    }
                    finally
                    {
                        // Running in finally ensures the IDs are passed even if enumeration
                        // throws. Because per-message errors are caught above, failed messages are
                        // acknowledged as well.
                        if (messages.Any())
                        {
                            EdsClient.ProcessEvents(messages.Select(m => m.ID).ToList());
                        }
                    }
                }

                NLogHelper.Debug("listener stopped");
            }
            catch (Exception ex)
            {
                // Failures in reading events or opening the context are logged and not rethrown
                // out of the periodic action.
                NLogHelper.Error(ex);
            }
        }

        private DataContext GetDataContext()
        {
            // Delegates to the shared helper so that every poll builds its context the same way.
            return NotificationsCommonUtils.GetDataContext<DataContext>();
        }
    }
}

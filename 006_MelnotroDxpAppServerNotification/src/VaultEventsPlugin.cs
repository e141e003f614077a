/*
 * Polls the event service for vault events and turns each into a stored message plus notification
 * rows. Initialize opens a session, registers the channel and the listener, and starts
 * ReadEventsAction through PeriodicTaskFactory with the CheckNotificationsIntervalInMs setting,
 * under a token that Shutdown cancels. Each pass reads up to 10 events and picks a parser by each
 * event's EventName. It saves a TblMessages row and the parser's notification rows in one
 * transaction, then acknowledges every event it read. An error in one event is logged and does not
 * stop the others.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Validation;
using System.Linq;
using System.Threading;
using System.Transactions;
using Melnotro.DxpAppServer.NotificationsCommon;
using Melnotro.DxpAppServer.NotificationsCommon.Data;
using Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Classes.Parser;
using Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Data;
using Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Models;
using Melnotro.NetConfiguration.Classes;
using Melnotro.Sdk.DxpAppServer;
using Newtonsoft.Json;

namespace Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin
{
	public class VaultEventsPlugin : NotificationPlugin
	{
		private const string ChannelName = "VaultChannel";
		private const string ListenerName = "NotifVaultEventsPluginListener";
		private CancellationTokenSource cancellationTokenSource;

		public VaultEventsPlugin(IPluginParameters pluginParameters) : base(pluginParameters)
		{
			NLogHelper.ConfigurateLogger("NotificationsService/Plugins/VaultEventsPlugin");
		}

		/// <summary>
		/// Returning null gives this object an infinite remoting lease, so it is not disconnected
		/// while the host holds it.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public override string Name
		{
			get { return GetType().Name; }
		}

		public override void Initialize()
		{
			NLogHelper.Trace("Initialize...");
			// A failure anywhere in here is logged and rethrown; because PeriodicTaskFactory.Start
			// comes last, no polling starts after a failed registration.
			try
			{
				EdsClient = new EDSClient(AppsServerConfigWrapper.Instance.EdsServiceUrl);
				EdsClient.SessionID = SessionValidator.GetSessionId();
				EdsClient.RegisterEventChannel(ChannelName);
				EdsClient.RegisterEventListener(ListenerName, new List<string> { ChannelName });
				cancellationTokenSource = new CancellationTokenSource();
				// int.Parse throws on a missing or non-numeric CheckNotificationsIntervalInMs,
				// which lands in the catch below and fails Initialize.
				PeriodicTaskFactory.Start(ReadEventsAction, int.Parse(AppsServerConfigWrapper.Instance.CheckNotificationsIntervalInMs), 0, -1, -1, true, cancellationTokenSource.Token);
				NLogHelper.Trace("Initialized");
			}
			catch (Exception error)
			{
				NLogHelper.Error("Initialize error: {0}", error.GetExceptionDetails());
				throw;
			}
		}

		public override void Shutdown()
		{
			NLogHelper.Trace("Shutdown...");
			// Only the token is cancelled; a ReadEventsAction pass already running never checks it
			// and runs to its end.
			cancellationTokenSource.Cancel();
		}

		private void ReadEventsAction()
		{
			try
			{
				NLogHelper.Trace("listener started");

				// One DataContext serves the whole pass, shared by the repository, the message
				// insert and the notification insert, and is disposed when the pass ends.
				using (var dataContext = GetDataContext())
				{
					var parser = new MessageParser(new Repository(dataContext));
					// Refreshing the session id on each pass makes ReadEvents use the current
					// session rather than the one set in Initialize.
					EdsClient.SessionID = SessionValidator.GetSessionId();
					// At most 10 events are taken per pass; any further ones wait for later
					// passes.
					var queue = EdsClient.ReadEvents(10, ListenerName, string.Empty, "EDS", Environment.MachineName);
					try
					{
						foreach (var eMessage in queue)
						{
							try
							{
								// Events older than 15 days are not processed, but they are still
								// acknowledged in the finally block.
								if (eMessage.SentTime.AddDays(15) >= DateTime.UtcNow)
								{
									NLogHelper.Trace("parsing message: " + eMessage.ID);

									dynamic content = JsonConvert.DeserializeObject(eMessage.Content);

									// The event's name picks the parser; a name with no parser is
									// skipped.
									IParsingStrategy parsingStrategy = ParserCreator.Create((string)content.EventName);
									if (parsingStrategy == null)
									{
										NLogHelper.Trace("message: {0} skipped, EventName = {1}", eMessage.ID, content.EventName);
										continue;
									}

									parser.SetStrategy(parsingStrategy);
									NotificationParams notificationParams = parser.GetNotificationParams(content, PluginParameters);
									if (notificationParams == null)
									{
										NLogHelper.Trace("message: {0} skipped, notificationParams = null", eMessage.ID);
										continue;
									}

									NLogHelper.Trace("processing message: EventGuid='{0}', ObjectGuid='{1}'", eMessage.ID, notificationParams.TargetObjectGuid);

									// The message row and its notifications commit together.
									using (var scope = new TransactionScope())
									{
										// The message Guid is made here rather than by the
										// database, so it is known for SendNotifications as soon
										// as SaveChanges returns.
										var newMessage = new TblMessages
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
											dataContext.Messages.Add(newMessage);
											dataContext.SaveChanges();
										}
										catch (Exception)
										{
											// After a failed SaveChanges the entity stays tracked
											// as Added; removing it keeps later SaveChanges calls
											// on this shared context from trying to insert it
											// again for the next event.
											if (dataContext.Messages.Local.FirstOrDefault(m => m.Guid == newMessage.Guid) != null)
												dataContext.Messages.Remove(newMessage);
											throw;
										}

										// If SendNotifications throws, Complete is never reached,
										// and disposing the scope rolls back the message row saved
										// above.
										parser.SendNotifications(dataContext, newMessage.Guid, notificationParams.TargetObjectGuid, notificationParams.FolderGuid);

										scope.Complete();
									}

									NLogHelper.Trace("processed message: EventGuid='{0}', ObjectGuid='{1}'", eMessage.ID, notificationParams.TargetObjectGuid);
								}
								else
								{
									NLogHelper.Trace("message expired and will marked as processed: EventGuid='{0}', Content='{1}'", eMessage.ID, eMessage.Content);
								}
							}
							catch (DbEntityValidationException dbEntityValidationException)
							{
								// Validation errors are logged in a form that lists the failing
								// entities, and other errors are logged as they are; either way
								// the loop moves on to the next event.
								NLogHelper.Error("processing message EventGuid='{0}' error: {1}", eMessage.ID, new FormattedDbEntityValidationException(dbEntityValidationException));
							}
							catch (Exception error)
							{
								NLogHelper.Error("processing message EventGuid='{0}' error: {1}", eMessage.ID, error);
							}
						}
					}
					finally
					{
						// Every event read is acknowledged, including failed and expired ones.
						if (queue.Any())
							EdsClient.ProcessEvents(queue.Select(m => m.ID).ToList());
					}
				}
				NLogHelper.Trace("listener stopped");
			}
			catch (Exception error)
			{
				// Errors outside the per-event handling, such as failing to read or acknowledge
				// events, are logged here and end the pass.
				NLogHelper.Error(error);
			}
		}

		private DataContext GetDataContext()
		{
			return NotificationsCommonUtils.GetDataContext<DataContext>();
		}
	}
}

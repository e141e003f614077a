/*
 * Polls an event service for project events and turns each one into a stored message and its
 * notification rows. Initialize registers a channel and a listener, then starts a periodic task
 * that runs ReadEventsAction until Shutdown cancels its token. Each run opens one data context and
 * reads a batch of events. Fresh events are parsed through MessageParser with a strategy chosen
 * from the mapped common event type, and each writes a message plus notification rows in one
 * transaction. Every event read is then acknowledged, whether it was stored, expired or failed.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Validation;
using System.Linq;
using System.Threading;
using System.Transactions;
using Melnotro.DxpAppServer.NotificationsCommon;
using Melnotro.DxpAppServer.NotificationsCommon.Data;
using Melnotro.DxpAppServer.NotificationPlugins.ProjectsPlugin.Classes.Parser;
using Melnotro.DxpAppServer.NotificationPlugins.ProjectsPlugin.Data;
using Melnotro.DxpAppServer.NotificationPlugins.ProjectsPlugin.Models;
using Melnotro.NetConfiguration.Classes;
using Newtonsoft.Json;
using Melnotro.Sdk.DxpAppServer;

namespace Melnotro.DxpAppServer.NotificationPlugins.ProjectsPlugin
{
	public class ProjectsPlugin : NotificationPlugin
	{
		private const string ObjectKind = "59DDB15E-221A-11E4-8393-12313D23ED0D";
		private const string ChannelName = "ProjectsChannel";
		private const string ListenerName = "NotifProjectsPluginListener";
		/// <summary>
		/// Created in Initialize, so Shutdown needs Initialize to have run first.
		/// </summary>
		private CancellationTokenSource cancellationTokenSource;

		public ProjectsPlugin(IPluginParameters pluginParameters):base(pluginParameters)
		{
			NLogHelper.ConfigurateLogger("NotificationsService/Plugins/ProjectsPlugin");
		}

		/// <summary>
		/// Returning null gives this MarshalByRefObject an unlimited remoting lease.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}


		/// <summary>
		/// Runtime type name, so a subclass reports its own name.
		/// </summary>
		public override string Name
		{
			get 
			{
				return GetType().Name;
			}
		}

		public override void Initialize()
		{
			NLogHelper.Trace("Initialize...");
			try
			{
				// Client, channel and listener must exist before the periodic task starts, because
				// each run reads through this listener name.
				EdsClient = new EDSClient(AppsServerConfigWrapper.Instance.EdsServiceUrl);
				EdsClient.SessionID = SessionValidator.GetSessionId();
				EdsClient.RegisterEventChannel(ChannelName);
				EdsClient.RegisterEventListener(ListenerName, new List<string> { ChannelName });
				cancellationTokenSource = new CancellationTokenSource();
				// The interval is configured in milliseconds; a non-numeric value makes int.Parse
				// throw, which is logged and rethrown below.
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
			cancellationTokenSource.Cancel();
		}

		private void ReadEventsAction()
		{
			try
			{
				NLogHelper.Trace("listener started");
				// Fetched once per run and reused for every message.
				var sql = NotificationsCommonUtils.GetInsertIntoNotificationsSql();

				using (var dataContext = GetDataContext())
				{
					// One parser and repository share the run's context; only the strategy changes
					// per message.
					var parser = new MessageParser(new Repository(dataContext));
					// The session id is refreshed on every run before reading.
					EdsClient.SessionID = SessionValidator.GetSessionId();
					var queue = EdsClient.ReadEvents(10, ListenerName, string.Empty, "EDS", Environment.MachineName);
					try
					{
						foreach (var eMessage in queue)
						{
							try
							{
								// Events sent more than 15 days ago skip processing but are still
								// acknowledged in the finally block; one sent 16 days ago goes to
								// the else branch.
								if (eMessage.SentTime.AddDays(15) >= DateTime.UtcNow)
								{

									NLogHelper.Trace("parsing message: " + eMessage.ID);

									dynamic content = JsonConvert.DeserializeObject(eMessage.Content);

									// EventType must hold a case-sensitive ProjectEventType name
									// or a number; an unknown name throws and is logged as failed,
									// while a number outside the enum gets past this line and is
									// rejected by the default in GetCommonEventType.
									var projectEventType = Enum.Parse(typeof(ProjectEventType), content.EventType.Value.ToString());
									EventTypeCommon commonEventType = GetCommonEventType(projectEventType);

									parser.SetStrategy(ParserCreator.Create(commonEventType));

									// The space guid is passed empty; the domain comes from the
									// plugin parameters.
									NotificationParams notificationParams = parser.GetNotificationParams(content, string.Empty, PluginParameters.Domain);

									NLogHelper.Trace("processing message: EventGuid='{0}', ObjectGuid='{1}'", eMessage.ID, notificationParams.ObjectGuid);

									// The message insert and the notification insert commit
									// together only when Complete is reached; an exception before
									// that rolls both back.
									using (var scope = new TransactionScope())
									{
										// The message is stored against the project guid, not the
										// parsed ObjectGuid, and its own guid is uppercased.
										var newMessage = new TblMessages
										{
											Guid = Guid.NewGuid().ToString().ToUpper(),
											CreatedByGuid = notificationParams.AuthorGuid,
											EventSourceId = commonEventType.GetGuid(),
											ObjectGuid = notificationParams.ProjectGuid,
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
											// The context is reused for later events, so a failed
											// added entity is removed from the local set;
											// otherwise the next SaveChanges would try to insert
											// it again.
											if (dataContext.Messages.Local.FirstOrDefault(m => m.Guid == newMessage.Guid) != null)
												dataContext.Messages.Remove(newMessage);
											throw;
										}

										// Inserts the notification rows for the new message, with
										// an empty parent object guid.
										dataContext.Database.ExecuteSqlCommand(sql, 
										                                       NotificationsCommonUtils.GetDbParameter("messageGuid", newMessage.Guid),
										                                       NotificationsCommonUtils.GetDbParameter("objectGuid", newMessage.ObjectGuid),
										                                       NotificationsCommonUtils.GetDbParameter("parentObjectGuid", string.Empty));
										dataContext.SaveChanges();

										scope.Complete();
									}

									NLogHelper.Trace("processed message: EventGuid='{0}', ObjectGuid='{1}'", eMessage.ID, notificationParams.ObjectGuid);

								}
								else
								{
									NLogHelper.Trace("message expired and will marked as processed: EventGuid='{0}', Content='{1}'", eMessage.ID, eMessage.Content);
								}
							}
							catch (DbEntityValidationException dbEntityValidationException)
							{
								// Validation errors are formatted for the log; both catches let
								// the loop continue with the next event.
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
						// Every event read is passed to ProcessEvents, including expired and
						// failed ones.
						if (queue.Any())
							EdsClient.ProcessEvents(queue.Select(m => m.ID).ToList());
					}
				}
				NLogHelper.Trace("listener stopped");
			}
			catch (Exception error)
			{
				// Failures in reading, opening the context or acknowledging are logged here and
				// not rethrown.
				NLogHelper.Error(error);
			}
		}

		/// <summary>
		/// Fork counts as ProjectCreate and all five access-rights events as ProjectShare; the
		/// default only catches values outside the enum, such as a parsed 42.
		/// </summary>
		private EventTypeCommon GetCommonEventType(ProjectEventType projectEventType)
		{
			switch (projectEventType)
			{
				case ProjectEventType.Create:
					return EventTypeCommon.ProjectCreate;
				case ProjectEventType.Update:
					return EventTypeCommon.ProjectUpdate;
				case ProjectEventType.Delete:
					return EventTypeCommon.ProjectDelete;
				case ProjectEventType.Fork:
					return EventTypeCommon.ProjectCreate;
				case ProjectEventType.Comment:
					return EventTypeCommon.ProjectComments;
				case ProjectEventType.AccessRightsGranted:
				case ProjectEventType.AccessRightsRemoved:
				case ProjectEventType.AccessRightsRequest:
				case ProjectEventType.AccessRightsRequestApproved:
				case ProjectEventType.AccessRightsRequestRejected:
					return EventTypeCommon.ProjectShare;
				default:
					throw new Exception(string.Format("Undefined ProjectEventType = {0}", projectEventType));
			}
		}

		/// <summary>
		/// Each call makes a new context, which ReadEventsAction disposes at the end of its run.
		/// </summary>
		private DataContext GetDataContext()
		{
			return NotificationsCommonUtils.GetDataContext<DataContext>();
		}
	}
}

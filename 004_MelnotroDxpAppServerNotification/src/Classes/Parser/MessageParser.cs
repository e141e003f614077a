/*
 * Declares the parsing strategy contract, the project event names and the NotificationParams
 * result, plus a parser that holds a repository and forwards each call to the strategy set last.
 * Callers set a strategy for each event, then ask for its params; the parser passes the repository
 * along with the content JSON.
 */
using System;
using Melnotro.DxpAppServer.NotificationPlugins.ProjectsPlugin.Models;
using Newtonsoft.Json;
using Melnotro.DxpAppServer.NotificationPlugins.ProjectsPlugin.Data;
using Melnotro.DxpAppServer.NotificationsCommon.Data;

namespace Melnotro.DxpAppServer.NotificationPlugins.ProjectsPlugin.Classes.Parser
{
	/// <summary>
	/// Implementations build NotificationParams from the event JSON, using the repository handed
	/// over by MessageParser.
	/// </summary>
	internal interface IParsingStrategy
	{
		NotificationParams GetNotificationParams(IRepository repository, dynamic contentJson, string spaceGuid, string domain);
	}

	/// <summary>
	/// Names are matched against the event's EventType value; ProjectsPlugin maps each name to a
	/// common event type.
	/// </summary>
	public enum ProjectEventType
	{
		Create,
		Update,
		Delete,
		Comment,
		Fork,
		AccessRightsGranted,
		AccessRightsRemoved,
		AccessRightsRequest,
		AccessRightsRequestApproved,
		AccessRightsRequestRejected,
	}

	/// <summary>
	/// Holds the repository and the strategy that SetStrategy picks for the event type.
	/// </summary>
	internal class MessageParser
	{
		public MessageParser(IRepository repository)
		{
			Repository = repository;
		}

		protected IRepository Repository { get; set; }
		protected IParsingStrategy ParsingStrategy { get; set; }

		public void SetStrategy(IParsingStrategy parsingStrategy)
		{
			ParsingStrategy = parsingStrategy;
		}

		/// <summary>
		/// SetStrategy must have been called first; on each call the held repository is passed to
		/// the strategy.
		/// </summary>
		public NotificationParams GetNotificationParams(dynamic contentJson, string spaceGuid, string domain)
		{
			return ParsingStrategy.GetNotificationParams(Repository, contentJson, spaceGuid, domain);
		}
	}

	/// <summary>
	/// Values taken from one project event by a strategy.
	/// </summary>
	public class NotificationParams
	{
		public string SpaceGuid { get; set; }
		public string ObjectGuid { get; set; }
		public string ObjectName { get; set; }
		public DateTime CreatedAt { get; set; }
		public string AuthorGuid { get; set; }
		public string AuthorUserName { get; set; }
		public string AuthorFirstName { get; set; }
		public string AuthorLastName { get; set; }
		public string MessageText { get; set; }
		public int EventKind { get; set; }
		public string ProjectGuid { get; set; }
		public string ProjectHrid { get; set; }
		public string SourceProjectGuid { get; set; }
	}
}

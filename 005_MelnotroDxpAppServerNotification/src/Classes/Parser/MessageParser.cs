/*
 * Wraps a swappable parsing strategy. The repository given at construction is handed to the
 * strategy when notification parameters are extracted from message content. The resulting
 * NotificationParams are then passed back in to send notifications. SetStrategy has to run before
 * either call, since ParsingStrategy starts out null.
 */
using Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin.Data;
using Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin.Models;
using System;

namespace Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin.Classes.Parser
{
    public class MessageParser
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

        public NotificationParams GetNotificationParams(
            dynamic contentJson, 
            string spaceGuid, 
            string domain)
        {
            // Because contentJson is dynamic, overload resolution for this call happens at runtime
            // rather than at compile time.
            return ParsingStrategy.GetNotificationParams(Repository, contentJson, spaceGuid, domain);
        }

        public void SendNotifications(
            DataContext context,
            string messageGuid,
            NotificationParams notifParams)
        {
            // Takes the params produced by GetNotificationParams, and both calls use whichever
            // strategy is set at call time.
            ParsingStrategy.SendNotifications(context, messageGuid, notifParams);
        }
    }

    /// <summary>
    /// Plain carrier of the values that one parse yields.
    /// </summary>
    public class NotificationParams
    {
        public string SpaceGuid { get; set; }
        public string ObjectGuid { get; set; }
        public string ObjectName { get; set; }
        public DateTime CreatedAt { get; set; }
        public string AuthorGuid { get; set; }
        public string AuthorUserName { get; set; }
        public string MessageText { get; set; }
        public int EventKind { get; set; }
        public string TargetObjectGuid { get; set; }
        public string AssigneeUserGuids { get; set; }
        public string AssigneeRoleGuids { get; set; }
        public string LifeCycleStateBefore { get; set; }
        public string LifeCycleStateAfter { get; set; }
    }
}

/*
 * Hands the extraction of notification fields to a swappable strategy, together with the
 * repository given at construction. NotificationParams is the flat result that the strategy fills
 * in.
 */
namespace Melnotro.DxpAppServer.NotificationPlugins.VcsPlugin.Classes.Parser
{
    using System;
    using Models;

    public class MessageParser
    {
        public MessageParser(IRepository repository)
        {
            Repository = repository;
        }
        /// <summary>
        /// Call this before GetNotificationParams: ParsingStrategy starts as null, and
        /// GetNotificationParams throws until a strategy is set.
        /// </summary>
        public void SetStrategy(IParsingStrategy parsingStrategy)
        {
            ParsingStrategy = parsingStrategy;
        }

        /// <summary>
        /// Passes the stored repository and the caller's arguments to the strategy, and returns its
        /// result unchanged, null included.
        /// </summary>
        public NotificationParams GetNotificationParams(dynamic contentJson, string spaceGuid, string domain)
        {
            return ParsingStrategy.GetNotificationParams(Repository, contentJson, spaceGuid, domain);
        }
        
        protected IRepository Repository { get; set; }
        protected IParsingStrategy ParsingStrategy { get; set; }
    }

    public class NotificationParams
    {
        public string SpaceGuid { get; set; }

        public string ObjectGuid { get; set; }

        public string ObjectName { get; set; }

        public string ObjectUrl { get; set; }

        public string AuthorGuid { get; set; }

        public string AuthorFullName { get; set; }

        public DateTime CreatedAt { get; set; }

        public bool IsAuthorEmployee { get; set; }

        public string RecieverUserGuid { get; set; }

        public string MessageText { get; set; }

        public int EventKind { get; set; }
    }
}

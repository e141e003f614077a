using Melnotro.DxpAppServer.NotificationsCommon;

namespace Melnotro.DxpAppServer.NotificationPlugins.ProjectsPlugin.Classes.Parser
{
	internal class ParserCreator
	{
		/// <summary>
		/// The project events share one parser; any other event type gives null.
		/// </summary>
		public static IParsingStrategy Create(EventTypeCommon eventType)
		{
			switch (eventType)
			{
				case EventTypeCommon.ProjectCreate:
				case EventTypeCommon.ProjectUpdate:
				case EventTypeCommon.ProjectDelete:
				case EventTypeCommon.ProjectComments:
				case EventTypeCommon.ProjectShare:
					return new ProjectServiceParser();
				default:
					return null;
			}
		}
	}
}

using Melnotro.DxpAppServer.NotificationPlugins.ProjectsPlugin.Models;
using Newtonsoft.Json;
using Melnotro.DxpAppServer.NotificationPlugins.ProjectsPlugin.Data;
using Melnotro.DxpAppServer.NotificationsCommon.Data;

namespace Melnotro.DxpAppServer.NotificationPlugins.ProjectsPlugin.Classes.Parser
{
	internal interface IParsingStrategy
	{
		/// <summary>
		/// spaceGuid is always passed as an empty string by ProjectsPlugin.
		/// </summary>
		NotificationParams GetNotificationParams(IRepository repository, dynamic contentJson, string spaceGuid, string domain);
	}

	/// <summary>
	/// Values are matched by name with Enum.Parse, so renaming a member changes which incoming
	/// EventType strings are accepted.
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
}

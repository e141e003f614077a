/*
 * Lookup contract for a user record and a project record, each fetched by string id.
 */
using Melnotro.DxpAppServer.NotificationPlugins.ProjectsPlugin.Data;
using Melnotro.DxpAppServer.NotificationsCommon.Data;

namespace Melnotro.DxpAppServer.NotificationPlugins.ProjectsPlugin.Models
{
	public interface IRepository
	{
		TblUser GetUserById(string id);

		TblProject GetProjectById(string id);
	}
}

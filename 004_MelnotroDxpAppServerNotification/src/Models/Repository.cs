/*
 * Looks up users and projects by their Guid column through the DataContext it is given; each
 * lookup returns the first match, or null when no row matches.
 */
using System.Linq;
using Melnotro.DxpAppServer.NotificationPlugins.ProjectsPlugin.Data;
using Melnotro.DxpAppServer.NotificationsCommon.Data;

namespace Melnotro.DxpAppServer.NotificationPlugins.ProjectsPlugin.Models
{
	public class Repository : IRepository
	{
		private DataContext context;

		public Repository(DataContext context)
		{
			this.context = context;
		}

		public TblUser GetUserById(string id)
		{
			return context.Users.FirstOrDefault(m => m.Guid == id);
		}

		public TblProject GetProjectById(string id)
		{
			return context.Projects.FirstOrDefault(m => m.Guid == id);
		}
	}
}

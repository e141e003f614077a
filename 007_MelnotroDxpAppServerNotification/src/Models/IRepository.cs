/*
 * Declares the lookups parsers rely on to resolve users and projects by ID, by name, or by
 * repository and directory.
 */
using Melnotro.DxpAppServer.NotificationsCommon.Data;

namespace Melnotro.DxpAppServer.NotificationPlugins.VcsPlugin.Models
{
    public interface IRepository
    {
        TblUser GetUserById(string id);
        TblUser GetUserByName(string name);
        TblProject GetProjectById(string id);
        TblProject GetProjectByDirectory(string repositoryName, string directoryName);
    }
}

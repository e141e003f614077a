/*
 * Declares read lookups for users, projects, items, item revisions and lifecycle transitions, each
 * keyed by a string identifier or GUID.
 */
using Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Data;
using Melnotro.DxpAppServer.NotificationsCommon.Data;

namespace Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Models
{
    public interface IRepository
    {
        TblUser GetUserById(string id);

        TblProject GetProjectById(string id);

        /// <summary>
        /// Returns only the id string, which can be passed to GetProjectById to load the project
        /// itself.
        /// </summary>
        string GetProjectIdByRevisionId(string revisionGuid);

        TblAluItem GetItemByGuid(string guid);

        TblAluItemRevision GetItemRevisionByGuid(string guid);

        TblAluItem GetItemByRevisionGuid(string guid);

        TblAluLifeCycleStateTransition GetTransitionByGuid(string guid);
    }
}

/*
 * Answers the vault plugin's lookups over the DataContext it is handed: users, projects, items,
 * item revisions and lifecycle transitions by Guid, and a revision's project through its parameter
 * rows. Each query takes the first match with FirstOrDefault and gives null when none matches. The
 * caller creates the context and disposes it.
 */
using System.Data.Entity;
using System.Linq;
using Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Data;
using Melnotro.DxpAppServer.NotificationsCommon;
using Melnotro.DxpAppServer.NotificationsCommon.Data;

namespace Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Models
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

        /// <returns>the value of the revision's managed project parameter, or null without one</returns>
        public string GetProjectIdByRevisionId(string revisionGuid)
        {
            // Only parameter rows of this revision whose Hrid is ManagedProjectGuidRevisionParam
            // are kept; with several such rows the one the database returns first is taken, since
            // no order is set.
            return context.AluItemRevisionParameters
                .Where(m => m.ItemRevisionGuid == revisionGuid && m.Hrid == Constants.ManagedProjectGuidRevisionParam)
                .Select(m => m.ParameterValue)
                .FirstOrDefault();
        }

        public TblAluItem GetItemByGuid(string guid)
        {
            return context.TblAluItems.FirstOrDefault(m => m.Guid == guid);
        }

        public TblAluItemRevision GetItemRevisionByGuid(string guid)
        {
            return context.TblAluItemRevisions.FirstOrDefault(m => m.Guid == guid);
        }

        public TblAluItem GetItemByRevisionGuid(string guid)
        {
            // Joins each revision to its item on ItemGuid, so a revision whose item row is absent
            // gives null, the same as an unknown revision Guid.
            return (from revision in context.TblAluItemRevisions
                    join item in context.TblAluItems on revision.ItemGuid equals item.Guid
                    where revision.Guid == guid
                    select item).FirstOrDefault();
        }

        /// <summary>
        /// The transition with its states before and after.
        /// </summary>
        public TblAluLifeCycleStateTransition GetTransitionByGuid(string guid)
        {
            // The Include calls load both state rows in the same query, so LifeCycleStateBefore
            // and LifeCycleStateAfter can be read from the result without further loads.
            return context.TblAluLifeCycleStateTransitions
                .Include(m => m.LifeCycleStateBefore)
                .Include(m => m.LifeCycleStateAfter)
                .FirstOrDefault(m => m.Guid == guid);
        }
    }
}

/*
 * Repository for the tasks plugin, holding the data context that its constructor receives.
 */
using Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin.Data;

namespace Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin.Models
{
    public class Repository : IRepository
    {
        /// <summary>
        /// Stored as passed, with no null check.
        /// </summary>
        private DataContext context;

        public Repository(DataContext context)
        {
            this.context = context;
        }
    }
}

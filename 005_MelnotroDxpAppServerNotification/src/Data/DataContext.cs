/*
 * Entity Framework context for the tasks plugin that uses the caller's connection and never builds
 * the schema itself.
 */
namespace Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin.Data
{
    using System.Data.Common;
    using System.Data.Entity;
    using Melnotro.DxpAppServer.NotificationsCommon.Data;

    public class DataContext : BaseDbContext
    {
        public DataContext(DbConnection connection) : base(connection)
        {
            // A null initializer stops Entity Framework from creating or migrating the database,
            // so the schema must already exist.
            Database.SetInitializer<DataContext>(null);
        }
    }
}

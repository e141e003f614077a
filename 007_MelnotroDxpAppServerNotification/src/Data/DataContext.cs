/*
 * Entity Framework context that exposes VCS repository rows and adds their mapping on top of the
 * base context's model.
 */
namespace Melnotro.DxpAppServer.NotificationPlugins.VcsPlugin.Data
{
    using System.Data.Common;
    using System.Data.Entity;
    using Map;
    using NotificationsCommon.Data;

    public class DataContext : BaseDbContext
    {
        public DataContext(DbConnection connection)
            : base(connection)
        {
            // A null initializer stops Entity Framework from creating or altering the database, so
            // the schema must already exist.
            Database.SetInitializer<DataContext>(null);
        }

        public DbSet<TblVcsRepository> TblVcsRepositories { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            modelBuilder.Configurations.Add(new TblVcsRepositoryMap());
        }
    }
}

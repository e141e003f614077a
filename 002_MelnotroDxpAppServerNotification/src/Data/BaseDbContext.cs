/*
 * Entity Framework context over a caller-supplied connection, exposing seven table sets whose
 * table and column names come from the Tbl*Map classes registered in OnModelCreating. Passing true
 * to the base constructor makes the context own the connection, so disposing the context disposes
 * the connection too.
 */
using System.Data.Entity;

namespace Melnotro.DxpAppServer.NotificationsCommon.Data
{
    public class BaseDbContext : DbContext
    {
        public BaseDbContext(System.Data.Common.DbConnection connection)
            : base(connection, true)
        {
            Configuration.ProxyCreationEnabled = false;
            // The initializer is static per context type, and setting it to null means EF never
            // creates or checks the schema, so the tables must already exist.
            System.Data.Entity.Database.SetInitializer<BaseDbContext>(null);
        }

        public DbSet<TblEvent> Events { get; set; }
        public DbSet<TblUser> Users { get; set; }
        public DbSet<TblMessages> Messages { get; set; }
        public DbSet<TblFollow> Follows { get; set; }
        public DbSet<TblNotifications> Notifications { get; set; }
        public DbSet<TblProject> Projects { get; set; }
        public DbSet<TblSysSettings> SysSettings { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            modelBuilder.Configurations.Add(new TblEventMap());
            modelBuilder.Configurations.Add(new TblUserMap());
            modelBuilder.Configurations.Add(new TblMessagesMap());
            modelBuilder.Configurations.Add(new TblFollowMap());
            modelBuilder.Configurations.Add(new TblNotificationsMap());
            modelBuilder.Configurations.Add(new TblProjectMap());
            modelBuilder.Configurations.Add(new TblSysSettingsMap());
        }
    }
}

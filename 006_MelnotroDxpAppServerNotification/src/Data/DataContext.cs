/*
 * Entity Framework 6 context over a caller-supplied connection, exposing five ALU tables:
 * revisions, items, revision parameters, life-cycle states and state transitions. OnModelCreating
 * registers one mapping class per entity, which sets its key, column names and lengths. The
 * revision entity and its mapping sit alongside the context.
 */
using System;
using System.Data.Common;
using System.Data.Entity;
using Melnotro.DxpAppServer.NotificationsCommon;
using Melnotro.DxpAppServer.NotificationsCommon.Data;

namespace Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Data
{
    public class DataContext : BaseDbContext
    {
        public DataContext(DbConnection connection)
            : base(connection)
        {
            // Passing null turns off database initialization for this context, so EF never creates
            // or migrates tables and the ALU tables must already exist.
            Database.SetInitializer<DataContext>(null);
        }

        public DbSet<TblAluItemRevisionParameter> AluItemRevisionParameters { get; set; }
        public DbSet<TblAluItem> TblAluItems { get; set; }
        public DbSet<TblAluItemRevision> TblAluItemRevisions { get; set; }

        public DbSet<TblAluLifeCycleState> TblAluLifeCycleStates { get; set; }
        public DbSet<TblAluLifeCycleStateTransition> TblAluLifeCycleStateTransitions { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // Each entity needs its map registered here, because its key property is named Guid,
            // which EF conventions would not choose as a key, so building the model would fail
            // without it.
            modelBuilder.Configurations.Add(new TblAluItemRevisionParameterMap());
            modelBuilder.Configurations.Add(new TblAluItemMap());
            modelBuilder.Configurations.Add(new TblAluItemRevisionMap());
            modelBuilder.Configurations.Add(new TblAluLifeCycleStateMap());
            modelBuilder.Configurations.Add(new TblAluLifeCycleStateTransitionMap());
        }
    }
    public class TblAluItemRevision
    {
        public string Guid { get; set; }
        public string Hrid { get; set; }
        public string ItemGuid { get; set; }
    }

    public class TblAluItemRevisionMap : System.Data.Entity.ModelConfiguration.EntityTypeConfiguration<TblAluItemRevision>
    {
        public TblAluItemRevisionMap()
        {
            HasKey(m => m.Guid);

            // Properties
            Property(m => m.Guid)
                .HasColumnName("GUID");

            // This second call refines the same Guid property, and 36 fixed characters fit a GUID
            // in its hyphenated text form.
            Property(m => m.Guid)
                .IsRequired()
                .IsFixedLength()
                .HasMaxLength(36)
                .HasColumnName("GUID");

            Property(t => t.Hrid)
                .IsRequired()
                .HasMaxLength(160)
                .HasColumnName("HRID");

            Property(t => t.ItemGuid)
                .IsRequired()
                .IsFixedLength()
                .HasMaxLength(36)
                .HasColumnName("ITEMGUID");

            this.MapTableExt("ALU_ITEMREVISION");
        }
    }
}

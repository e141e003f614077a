/*
 * Entity and mapping for life-cycle states, which the transition entity references as its before
 * and after states.
 */
using System.Data.Entity.ModelConfiguration;
using Melnotro.DxpAppServer.NotificationsCommon;

namespace Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Data
{
    public class TblAluLifeCycleState
    {
        public string Guid { get; set; }
        public string Hrid { get; set; }
        public int IsInitialState { get; set; }
    }

    public class TblAluLifeCycleStateMap : EntityTypeConfiguration<TblAluLifeCycleState>
    {
        public TblAluLifeCycleStateMap()
        {
            HasKey(m => m.Guid);

            // Properties
            Property(m => m.Guid)
                .HasColumnName("GUID");

            Property(m => m.Guid)
                .IsRequired()
                .IsFixedLength()
                .HasMaxLength(36)
                .HasColumnName("GUID");

            Property(m => m.Hrid)
                .IsRequired()
                .HasMaxLength(160)
                .HasColumnName("HRID");

            // IsInitialState is a required integer column rather than a bool, so code reading it
            // compares numbers, and nothing in this mapping limits which values it may hold.
            Property(m => m.IsInitialState)
                .IsRequired()
                .HasColumnName("ISINITIALSTATE");

            this.MapTableExt("ALU_LIFECYCLESTATE");
        }
    }
}

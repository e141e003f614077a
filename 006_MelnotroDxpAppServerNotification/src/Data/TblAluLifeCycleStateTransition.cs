/*
 * Entity and mapping for a life-cycle transition that links a state before to a state after, both
 * rows of the life-cycle state table. It exposes both the scalar GUIDs and the navigation
 * properties, so callers can filter on the GUID text or follow the related state.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using Melnotro.DxpAppServer.NotificationsCommon;

namespace Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Data
{
    public class TblAluLifeCycleStateTransition
    {
        public string Guid { get; set; }
        public string Hrid { get; set; }
        public string LifeCycleStateBeforeGuid { get; set; }
        public string LifeCycleStateAfterGuid { get; set; }

        /// <summary>
        /// ForeignKey ties each navigation property to its own GUID column. With two links to the
        /// same state type, this keeps the before and after relationships apart. Because they are
        /// virtual, they can load lazily when EF proxies are enabled.
        /// </summary>
        [ForeignKey("LifeCycleStateBeforeGuid")]
        public virtual TblAluLifeCycleState LifeCycleStateBefore { get; set; }
        [ForeignKey("LifeCycleStateAfterGuid")]
        public virtual TblAluLifeCycleState LifeCycleStateAfter { get; set; }
    }

    public class TblAluLifeCycleStateTransitionMap : EntityTypeConfiguration<TblAluLifeCycleStateTransition>
    {
        public TblAluLifeCycleStateTransitionMap()
        {
            // Primary Key
            this.HasKey(m => m.Guid);

            // Properties
            this.Property(m => m.Guid)
                .HasColumnName("GUID");

            this.Property(m => m.Guid)
                .IsRequired()
                .IsFixedLength()
                .HasMaxLength(36)
                .HasColumnName("GUID");

            this.Property(m => m.Hrid)
                .IsRequired()
                .HasMaxLength(160)
                .HasColumnName("HRID");

            this.Property(m => m.LifeCycleStateAfterGuid)
                .IsRequired()
                .IsFixedLength()
                .HasMaxLength(36)
                .HasColumnName("LIFECYCLESTATEAFTERGUID");

            this.Property(m => m.LifeCycleStateBeforeGuid)
                .IsRequired()
                .IsFixedLength()
                .HasMaxLength(36)
                .HasColumnName("LIFECYCLESTATEBEFOREGUID");

            this.MapTableExt("ALU_LIFECYCLESTATETRANSITION");
        }
    }
}

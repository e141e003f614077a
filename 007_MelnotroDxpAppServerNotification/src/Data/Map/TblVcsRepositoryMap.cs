/*
 * Maps TblVcsRepository to the required GUID, HRID and ISEXTERNAL columns, keyed by the
 * 36-character fixed-length GUID.
 */
namespace Melnotro.DxpAppServer.NotificationPlugins.VcsPlugin.Data.Map
{
    using System.Data.Entity.ModelConfiguration;
    using NotificationsCommon;

    public class TblVcsRepositoryMap : EntityTypeConfiguration<TblVcsRepository>
    {
        public TblVcsRepositoryMap()
        {
            // Primary Key
            HasKey(m => m.Guid);
            Property(m => m.Guid).HasColumnName("GUID");

            // Table & Column Mappings
            Property(m => m.Guid).IsRequired().IsFixedLength().HasMaxLength(36).HasColumnName("GUID");
            Property(m => m.Hrid).IsRequired().HasColumnName("HRID");
            Property(m => m.IsExternal).IsRequired().HasColumnName("ISEXTERNAL");

            // Supplies VCS_REPOSITORY as the table name through MapTableExt.
            this.MapTableExt("VCS_REPOSITORY");
        }
    }
}

/*
 * Entity and EF mapping for item rows. Each item has a fixed-length text key, an Hrid of up to 160
 * characters, and the GUIDs of its content type and folder, all required.
 */
using System;
using System.Data.Entity.ModelConfiguration;
using Melnotro.DxpAppServer.NotificationsCommon;

namespace Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Data
{
    public class TblAluItem
    {
        public string Guid { get; set; }
        public string Hrid { get; set; }
        public string ContentTypeGuid { get; set; }
        public string FolderGuid { get; set; }
    }

    public class TblAluItemMap : EntityTypeConfiguration<TblAluItem>
    {
        public TblAluItemMap()
        {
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

            this.Property(m => m.ContentTypeGuid)
                .IsRequired()
                .IsFixedLength()
                .HasMaxLength(36)
                .HasColumnName("CONTENTTYPEGUID");

            // Because FolderGuid is required, EF validation rejects a null value on save.
            // Revisions refer back to items only through their ItemGuid text, with no navigation
            // property.
            this.Property(m => m.FolderGuid)
                .IsRequired()
                .IsFixedLength()
                .HasMaxLength(36)
                .HasColumnName("FOLDERGUID");

            this.MapTableExt("ALU_ITEM");
        }
    }
}

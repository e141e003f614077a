/*
 * Entity and mapping for named values attached to an item revision. Each row links to its revision
 * only through the ItemRevisionGuid text column, with no navigation property, so lookups must
 * filter or join on that GUID explicitly.
 */
using System;
using System.Data.Entity.ModelConfiguration;
using Melnotro.DxpAppServer.NotificationsCommon;

namespace Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Data
{
    public class TblAluItemRevisionParameter
    {
        public string Guid { get; set; }
        public string Hrid { get; set; }
        public string ParameterValue { get; set; }
        public string ItemRevisionGuid { get; set; }
    }

    public class TblAluItemRevisionParameterMap : EntityTypeConfiguration<TblAluItemRevisionParameter>
    {
        public TblAluItemRevisionParameterMap()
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

            this.Property(m => m.ItemRevisionGuid)
                .IsRequired()
                .IsFixedLength()
                .HasMaxLength(36)
                .HasColumnName("ITEMREVISIONGUID");

            // Unlike the other columns, ParameterValue is not required, so it may be null, and EF
            // validation rejects values longer than 256 characters on save.
            this.Property(m => m.ParameterValue)
                .HasMaxLength(256)
                .HasColumnName("PARAMETERVALUE");

            this.MapTableExt("ALU_ITEMREVISIONPARAMETER");
        }
    }
}

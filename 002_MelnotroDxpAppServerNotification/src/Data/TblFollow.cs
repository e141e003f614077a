/*
 * Maps NTF_FOLLOW rows onto TblFollow. Each row links a user guid to an object identified by a
 * kind and a guid, and all three link columns are required fixed-length 36-character strings.
 */
using System;
using System.Data.Entity.ModelConfiguration;

namespace Melnotro.DxpAppServer.NotificationsCommon.Data
{
    public class TblFollow
    {
        public string Guid { get; set; } // GUID (PK, string, 36, not null)
        public string UserGuid { get; set; } // USERGUID (string, 36, not null)
        public string ObjectKind { get; set; } // OBJECTKIND (string, 36, not null)
        public string ObjectGuid { get; set; } // OBJECTGUID (string, 36, not null)
    }

    public class TblFollowMap : EntityTypeConfiguration<TblFollow>
    {
        public TblFollowMap()
        {
            HasKey(m => m.Guid);

            // The key gets only a column name here, with no length or fixed-length facet, unlike
            // the other three columns of this map.
            Property(m => m.Guid)
                .HasColumnName("GUID");

            Property(m => m.UserGuid)
                .IsRequired()
                .HasMaxLength(36)
                .IsFixedLength()
                .HasColumnName("USERGUID");

            Property(m => m.ObjectKind)
                .IsRequired()
                .HasMaxLength(36)
                .IsFixedLength()
                .HasColumnName("OBJECTKIND");

            Property(m => m.ObjectGuid)
                .IsRequired()
                .HasMaxLength(36)
                .IsFixedLength()
                .HasColumnName("OBJECTGUID");

            this.MapTableExt("NTF_FOLLOW");
        }
    }
}

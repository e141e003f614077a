/*
 * Maps NTF_NOTIFICATIONS rows onto TblNotifications. Each row pairs a user guid with a message
 * guid and carries int columns for email-sent, read and archived state, plus an optional sent
 * time.
 */
using System;
using System.Data.Entity.ModelConfiguration;

namespace Melnotro.DxpAppServer.NotificationsCommon.Data
{
    public class TblNotifications
    {
        public string Guid { get; set; } // GUID (PK, string, 36, not null)
        public string UserGuid { get; set; } // USERGUID (string, 36, not null)
        public string MessageGuid { get; set; } // MESSAGEGUID (string)
        public int EmailSent { get; set; } // EMAILSENT (int, not null)
        public int MessageRead { get; set; } // MESSAGEREAD (int, not null)
        public DateTime? SentTime { get; set; } // SENTTIME (DateTime)
        public int Archived { get; set; } // ARCHIVED (int, not null)
    }

    public class TblNotificationsMap : EntityTypeConfiguration<TblNotifications>
    {
        public TblNotificationsMap()
        {
            HasKey(m => m.Guid);

            Property(m => m.Guid)
                .HasColumnName("GUID");

            Property(m => m.UserGuid)
                .IsRequired()
                .HasMaxLength(36)
                .IsFixedLength()
                .HasColumnName("USERGUID");

            // MessageGuid is required by this map but, unlike UserGuid, has no length or
            // fixed-length facet.
            Property(m => m.MessageGuid)
                .IsRequired()
                .HasColumnName("MESSAGEGUID");

            Property(m => m.EmailSent)
                .IsRequired()
                .HasColumnName("EMAILSENT");

            Property(m => m.MessageRead)
                .IsRequired()
                .HasColumnName("MESSAGEREAD");

            // SentTime is the only nullable non-key column in this map.
            Property(m => m.SentTime)
                .HasColumnName("SENTTIME");

            // Archived has no IsRequired call, but as a non-nullable int it is still required by
            // the model.
            Property(m => m.Archived)
                .HasColumnName("ARCHIVED");

            this.MapTableExt("NTF_NOTIFICATIONS");
        }
    }
}

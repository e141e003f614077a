/*
 * Maps NTF_MESSAGE rows onto TblMessages. Each row holds a message text with its creator, creation
 * time, event source id and the object it concerns. Every non-key column is required, and the ids
 * are fixed-length 36-character strings.
 */
using System;
using System.Data.Entity.ModelConfiguration;

namespace Melnotro.DxpAppServer.NotificationsCommon.Data
{
    public class TblMessages
    {
        public string Guid { get; set; } // GUID (PK, string, 36, not null)
        public string EventSourceId { get; set; } // EVENTSOURCEID (string, 36, not null)
        public DateTime CreatedAt { get; set; } // CREATEDAT (DateTime, not null)
        public string CreatedByGuid { get; set; } // CREATEDBYGUID (string, 36, not null)
        public string Text { get; set; } // TEXT (string)
        public string ObjectGuid { get; set; }// (string, 36, not null)
    }

    public class TblMessagesMap : EntityTypeConfiguration<TblMessages>
    {
        public TblMessagesMap()
        {
            HasKey(m => m.Guid);

            Property(m => m.Guid)
                .HasColumnName("GUID");

            Property(m => m.EventSourceId)
                .IsRequired()
                .HasMaxLength(36)
                .IsFixedLength()
                .HasColumnName("EVENTSOURCEID");

            Property(m => m.CreatedAt)
                .IsRequired()
                .HasColumnName("CREATEDAT");

            Property(m => m.CreatedByGuid)
                .IsRequired()
                .HasMaxLength(36)
                .IsFixedLength()
                .HasColumnName("CREATEDBYGUID");

            // Text is required by the map, so saving a message whose Text is null fails EF
            // validation with a DbEntityValidationException. FormattedDbEntityValidationException
            // can turn that exception into a readable list.
            Property(m => m.Text)
                .IsRequired()
                .HasColumnName("TEXT");

            Property(m => m.ObjectGuid)
               .IsRequired()
               .IsFixedLength()
               .HasMaxLength(36)
               .HasColumnName("OBJECTGUID");

            this.MapTableExt("NTF_MESSAGE");
        }
    }
}

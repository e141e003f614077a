/*
 * Maps rows of TBL_EVENT onto TblEvent objects for the context in BaseDbContext. The guid-like
 * columns become fixed-length 36-character strings, which is the width of a GUID in its standard
 * hyphenated text form. The table name goes through MapTableExt, which adds a schema prefix on
 * Oracle.
 */
using System;
using System.Data.Entity.ModelConfiguration;

namespace Melnotro.DxpAppServer.NotificationsCommon.Data
{
    public class TblEvent
    {
        public string Guid { get; set; } // GUID (PK, string, 36, not null)
        public string ChannelGuid { get; set; } // CHANNELGUID (string, 36, not null)
        public string ListenerGuid { get; set; } // LISTENERGUID (string, 36, not null)  
        public DateTime SentTime { get; set; } // SENTTIME (DateTime, not null)
        public int DelayInterval { get; set; } // DELAYINTERVAL (int, not null)
        public int Processed { get; set; } // PROCESSED (int, not null)
        public DateTime? LockTime { get; set; } // LOCKTIME (DateTime)
        public string LockBy { get; set; } // LOCKBY (string, 36)
        public byte[] Data { get; set; } // DATA (byte[])
    }

    public class TblEventMap : EntityTypeConfiguration<TblEvent>
    {
        public TblEventMap()
        {
            HasKey(m => m.Guid);

            Property(m => m.Guid)
                .HasMaxLength(36)
                .IsFixedLength()
                .HasColumnName("GUID");

            Property(m => m.ChannelGuid)
                .IsRequired()
                .HasMaxLength(36)
                .IsFixedLength()
                .HasColumnName("CHANNELGUID");

            Property(m => m.ListenerGuid)
                .HasMaxLength(36)
                .IsRequired()
                .IsFixedLength()
                .HasColumnName("LISTENERGUID");

            Property(m => m.SentTime)
                .IsRequired()
                .HasColumnName("SENTTIME");

            Property(m => m.DelayInterval)
                .IsRequired()
                .HasColumnName("DELAYINTERVAL");

            Property(m => m.Processed)
                .IsRequired()
                .HasColumnName("PROCESSED");

            // LockTime and LockBy are the only optional columns. Every other column is the key, is
            // marked IsRequired, or has a non-nullable CLR type.
            Property(m => m.LockTime)
                .HasColumnName("LOCKTIME");

            Property(m => m.LockBy)
                .HasMaxLength(36)
                .IsFixedLength()
                .HasColumnName("LOCKBY");
            
            // Data is required by this map, so saving an event with a null Data array fails EF
            // validation.
            Property(m => m.Data)
                .IsRequired()
                .HasColumnName("DATA");

            // Only the bare table name is passed here, and MapTableExt decides whether to add a
            // schema.
            this.MapTableExt("TBL_EVENT");
        }
    }
}

/*
 * Maps IDS_USER rows onto TblUser, keyed by a guid string. Each row holds the user name, password,
 * first and last name, email and an int active flag.
 */
using System;
using System.Data.Entity.ModelConfiguration;
using System.Data.SqlClient;

namespace Melnotro.DxpAppServer.NotificationsCommon.Data
{
    public class TblUser
    {
        public string Guid { get; set; } // GUID (PK, string, 36, not null)
        public string UserName { get; set; } // USERNAME (string)
        public string Password { get; set; } // PASSWORD (string)
        public string FirstName { get; set; } // FIRSTNAME (string)
        public string LastName { get; set; } // LASTNAME (string)
        public string Email { get; set; } // EMAIL (string)
        public int Active { get; set; }  // ACTIVE (int) 
    }

    public class TblUserMap : EntityTypeConfiguration<TblUser>
    {
        public TblUserMap()
        {
            HasKey(m => m.Guid);

            // Only column names are configured, so every string column is optional in the model
            // and EF validation enforces no length.
            Property(m => m.Guid)
                .HasColumnName("GUID");

            Property(m => m.UserName)
                .HasColumnName("USERNAME");

            Property(m => m.Password)
                .HasColumnName("PASSWORD");

            Property(m => m.FirstName)
                .HasColumnName("FIRSTNAME");

            Property(m => m.LastName)
                .HasColumnName("LASTNAME");

            Property(m => m.Email)
                .HasColumnName("EMAIL");

            // Active is a non-nullable int, so it is always written, and a new TblUser saves 0
            // unless the flag is set.
            Property(m => m.Active)
                .HasColumnName("ACTIVE");

            this.MapTableExt("IDS_USER");
        }
    }
}

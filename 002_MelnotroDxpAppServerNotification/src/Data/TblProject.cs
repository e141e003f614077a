/*
 * Maps PJS_PROJECT rows onto TblProject, which holds a project's hrid, description, repository
 * guid and path, and an active flag stored as int.
 */
using System;
using System.Data.Entity.ModelConfiguration;

namespace Melnotro.DxpAppServer.NotificationsCommon.Data
{
    public class TblProject
    {
        public string Guid { get; set; } // GUID (PK, string, 36, not null)
        public string Hrid { get; set; } // HRID (string)
        public string Description { get; set; } // DESCRIPTION (string)
        public string RepositoryGuid { get; set; } // REPOSITORYGUID (string)
        public string RepositoryPath { get; set; } // REPOSITORYPATH (string)
        public int IsActive { get; set; } // ISACTIVE (int, not null)
    }

    public class TblProjectMap : EntityTypeConfiguration<TblProject>
    {
        public TblProjectMap()
        {
            HasKey(m => m.Guid);

            // This map sets only column names, with no lengths, fixed widths or IsRequired calls.
            // The string columns are therefore optional, and IsActive is required only through its
            // non-nullable int type.
            Property(m => m.Guid)
                .HasColumnName("GUID");

            Property(m => m.Hrid)
                .HasColumnName("HRID");

            Property(m => m.Description)
                .HasColumnName("DESCRIPTION");

            Property(m => m.RepositoryGuid)
                .HasColumnName("REPOSITORYGUID");

            Property(m => m.RepositoryPath)
                .HasColumnName("REPOSITORYPATH");

            Property(m => m.IsActive)
                .HasColumnName("ISACTIVE");

            this.MapTableExt("PJS_PROJECT");
        }
    }
}

/*
 * Maps SYS_SETTINGS name/value rows onto TblSysSettings, keyed by ParamName, so each parameter
 * name appears at most once.
 */
using System.Data.Entity.ModelConfiguration;

namespace Melnotro.DxpAppServer.NotificationsCommon.Data
{
    public class TblSysSettings
    {
        public string ParamName { get; set; } // PARAMNAME (PK, string)
        public string ParamValue { get; set; } // PARAMVALUE (string)        
    }

    public class TblSysSettingsMap : EntityTypeConfiguration<TblSysSettings>
    {
        public TblSysSettingsMap()
        {
            HasKey(m => m.ParamName);

            Property(m => m.ParamName)
                .HasColumnName("PARAMNAME");

            // ParamValue carries no IsRequired call, so a setting may hold null.
            Property(m => m.ParamValue)
                .HasColumnName("PARAMVALUE");

            this.MapTableExt("SYS_SETTINGS");
        }
    }
}

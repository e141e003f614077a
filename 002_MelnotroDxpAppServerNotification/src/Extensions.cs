/*
 * Helpers shared by the data maps and event types. MapTableExt picks a table schema from the
 * configured database type, and the EventTypeCommon accessors read each member's
 * EventTypeInfoAttribute. GetChilds scans every member to find the children of a given one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// For DB Type
using System.Data.Entity.ModelConfiguration;
using Melnotro.NetConfiguration.Classes;

namespace Melnotro.DxpAppServer.NotificationsCommon
{
    public static class Extensions
    {
        public static void MapTableExt<T>(this EntityTypeConfiguration<T> konfiguration, string tblName) where T : class
        {
            var dbType = AppsServerConfigWrapper.Instance.DbType;
            // On Oracle the table goes in the schema named by the upper-cased DbUserName; for
            // example, user notif gives NOTIF.TBL_EVENT. Other databases use the default schema.
            if (dbType == DatabaseType.Oracle)
                konfiguration.ToTable(tblName, AppsServerConfigWrapper.Instance.DbUserName.ToUpper());
            else
                konfiguration.ToTable(tblName);
        }

        public static TAttribute GetAttribute<TAttribute>(this Enum value)
          where TAttribute : Attribute
        {
            var enumType = value.GetType();
            // A value that is not a declared member, such as a cast number, makes GetName return
            // null and GetField throw. SingleOrDefault returns null when the attribute is missing
            // and throws if there are several.
            var name = Enum.GetName(enumType, value);
            return enumType.GetField(name).GetCustomAttributes(false).OfType<TAttribute>().SingleOrDefault();
        }


        public static string GetGuid(this EventTypeCommon p)
        {
            // A member without the attribute leaves att null, so each accessor here then throws
            // NullReferenceException.
            var att = p.GetAttribute<EventTypeInfoAttribute>();
            return att.Guid;
        }

        public static string GetHrid(this EventTypeCommon p)
        {
            var att = p.GetAttribute<EventTypeInfoAttribute>();
            return att.Hrid;
        }

        public static string GetStreamTemplate(this EventTypeCommon p)
        {
            var att = p.GetAttribute<EventTypeInfoAttribute>();
            return att.StreamTemplate;
        }

        public static bool GetSkipSendMail(this EventTypeCommon p)
        {
            var att = p.GetAttribute<EventTypeInfoAttribute>();
            return att.SkipSendMail;
        }

        public static EventTypeCommon GetParent(this EventTypeCommon p)
        {
            var att = p.GetAttribute<EventTypeInfoAttribute>();
            return att.ParentEvent;
        }

        public static List<EventTypeCommon> GetChilds(this EventTypeCommon p)
        {
            var res = new List<EventTypeCommon>();
            foreach (EventTypeCommon v in Enum.GetValues(typeof(EventTypeCommon)))
            {
                // Matching is by guid, not by enum value, and only direct children count. Members
                // whose parent is Root are skipped, so GetChilds(Root) returns an empty list.
                if (v.GetParent() != EventTypeCommon.Root && 
                    v.GetParent().GetGuid() == p.GetGuid())
                {
                    res.Add(v);
                }
            }

            return res;
        }
    }



}

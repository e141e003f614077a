/*
 * Carries the values an email template can read, filled from a string dictionary by property name
 * and then completed with derived fields. After the generic copy, InitByParameters reformats
 * CreatedAt and builds the web and DXP links from BaseUri and the project, item and revision
 * GUIDs. Mail.SendMail serializes an instance to XML, so each public property becomes an element
 * the XSLT templates can select.
 */
namespace Melnotro.DxpAppServer.NotificationsService.Classes.TemplateContext
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using Melnotro.DxpAppServer.NotificationsCommon;

    public class TemplateContext
    {
        /// <summary>
        /// XmlSerializer needs this parameterless constructor; it also keeps Account non-null.
        /// </summary>
        public TemplateContext()
        {
            Account = new TemplateContextAccount();
        }

        public TemplateContext(string baseUri, Dictionary<string, string> parameters)
        {
            Account = new TemplateContextAccount();
            BaseUri = baseUri;
            InitByParameters(parameters);
        }

        public TemplateContextAccount Account { get; set; }

        public string BaseUri { get; set; }
        public string CreatorNote { get; set; }
        public string CreatedByGuid { get; set; }
        public string CreatedByName { get; set; }
        public string CreatedAt { get; set; }

        public string ProjectGuid { get; set; }
        public string ProjectHrid { get; set; }
        public string ProjectWebUrl { get; set; }
        public string ProjectDxpUrl { get; set; }

        public string RevisionGuid { get; set; }
        public string RevisionHrid { get; set; }
        public string RevisionWebUrl { get; set; }
        public string RevisionDxpUrl { get; set; }

        public string ItemGuid { get; set; }
        public string ItemHrid { get; set; }
        public string ItemWebUrl { get; set; }

        public string LifeCycleStateBefore { get; set; }
        public string LifeCycleStateAfter { get; set; }

        public string CommaSeparatedFiles { get; set; }

        /// <summary>
        /// A null dictionary leaves every property except BaseUri and Account at its default.
        /// </summary>
        private void InitByParameters(Dictionary<string, string> parameters)
        {
            if (parameters == null)
            {
                return;
            }

            string resultValue;
            var properties = typeof (TemplateContext).GetProperties();
            foreach (var propertyInfo in properties)
            {
                // Keys are matched against the exact property names using the dictionary's own key
                // comparer; keys that match no property are ignored.
                if (parameters.TryGetValue(propertyInfo.Name, out resultValue))
                {
                    propertyInfo.SetValue(this, resultValue, null);
                }
            }

            {
                DateTime resultDate;
                // A value that does not parse is left as given. A value without a time zone is
                // treated by ToLocalTime as UTC, shifted to the server's local time, and written
                // as month.day.year hours:minutes with two-digit parts.
                if (!string.IsNullOrEmpty(CreatedAt) && DateTime.TryParse(CreatedAt, out resultDate))
                {
                    CreatedAt = resultDate.ToLocalTime().ToString("MM.dd.yy HH:mm");
                }

                // The derived URLs are set after the copy loop, so whenever the matching GUID is
                // present they overwrite any ProjectWebUrl, ItemWebUrl or revision URL passed in
                // the parameters.
                if (!string.IsNullOrEmpty(ProjectGuid))
                {
                    ProjectWebUrl = NotificationsCommonUtils.GetProjectWebUrl(BaseUri, ProjectGuid);
                    ProjectDxpUrl = NotificationsCommonUtils.GetProjectDxpUrl(BaseUri, ProjectGuid);
                }

                if (!string.IsNullOrEmpty(ItemGuid))
                {
                    ItemWebUrl = NotificationsCommonUtils.GetItemWebUrl(BaseUri, ItemGuid);
                }

                if (!string.IsNullOrEmpty(RevisionGuid))
                {
                    RevisionWebUrl = NotificationsCommonUtils.GetRevisionWebUrl(BaseUri, RevisionGuid);
                    RevisionDxpUrl = NotificationsCommonUtils.GetRevisionDxpUrl(BaseUri, RevisionGuid);
                }
            }
        }
    }
}

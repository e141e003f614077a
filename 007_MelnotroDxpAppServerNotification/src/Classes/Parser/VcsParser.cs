/*
 * Turns a version-control commit log, given as an XML string, into NotificationParams for the
 * matching project and author. GetNotificationParams reads the log nodes. It then resolves the
 * project from the repository name plus the first file's directory, and the author by name, both
 * through the repository passed in. Finally it serializes a dictionary of message fields into
 * MessageText. The repository and domain are stored in fields so the helpers can reach them, and
 * each call overwrites them. A missing node or an unmatched lookup makes the result null.
 */
namespace Melnotro.DxpAppServer.NotificationPlugins.VcsPlugin.Classes.Parser
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using System.Web.Mvc;
    using NotificationsCommon;
    using Models;
    using NotificationsCommon.Data;

    public class VcsParser:IParsingStrategy
    {
        private IRepository repository;
        private string domain;

        public NotificationParams GetNotificationParams(IRepository repository, dynamic contentJson, string spaceGuid, string domain)
        {
            this.repository = repository;
            this.domain = domain;

            XmlDocument xmlDoc = new XmlDocument();
            // With the resolver cleared, LoadXml does not fetch external DTDs or entities that the
            // log text may reference.
            xmlDoc.XmlResolver = null;
            // contentJson must hold the XML text itself. The string cast fails for any other
            // runtime type, and malformed XML throws.
            xmlDoc.LoadXml((string)contentJson);

            XmlNode nodeName = xmlDoc.SelectSingleNode("/log/RepositoryName");
            XmlNode nodeAuthor = xmlDoc.SelectSingleNode("/log/Author");
            XmlNode nodeFiles = xmlDoc.SelectSingleNode("/log/Files");
            XmlNode nodeComment = xmlDoc.SelectSingleNode("/log/Comment");
            string comment = nodeComment != null ? nodeComment.InnerText : string.Empty;

            if (nodeName == null || nodeAuthor == null)
            {
                return null;
            }

            // Upper-casing the text makes the .releaseinfo check case-insensitive. The check runs
            // over the combined text of all file entries, so a single such file skips the whole
            // log.
            if (nodeFiles == null || nodeFiles.InnerText.ToUpperInvariant().Contains(".RELEASEINFO"))
            {
                return null;
            }

            TblProject project = GetProjectByDirectory(nodeName.InnerText, GetDirectoryPath(nodeFiles));
            if (project == null) return null;

            TblUser author = GetUserByName(nodeAuthor.InnerText);
            if (author == null) return null;

            var notifParams = new NotificationParams
            {
                ObjectGuid = project.Guid,
                ObjectName = project.Hrid,
                AuthorGuid = author.Guid,
                EventKind = 5,
                SpaceGuid = spaceGuid,
                CreatedAt = DateTime.UtcNow
            };
            notifParams.MessageText = GetMessageText(notifParams, comment, nodeFiles, DateTime.UtcNow, author);
            return notifParams;
        }

        protected string GetMessageText(NotificationParams notifParams, string comment, XmlNode xmlNodefiles,
            DateTime eventDate, TblUser user)
        {
            Dictionary<string, string> messageParams = new Dictionary<string, string>();
            // eventDate.ToString() formats the date in the current culture.
            messageParams.Add(ParameterNames.CreatedAt, eventDate.ToString());
            messageParams.Add(ParameterNames.CreatedByGuid, notifParams.AuthorGuid);
            messageParams.Add(ParameterNames.CreatedByName, user.UserName);
            messageParams.Add(ParameterNames.ProjectGuid, notifParams.ObjectGuid);
            messageParams.Add(ParameterNames.ProjectHrid, notifParams.ObjectName);
            messageParams.Add(ParameterNames.CommaSeparatedFiles, GetCommaSeparatedFilesByXml(xmlNodefiles));
            if (!string.IsNullOrEmpty(comment))
            {
                messageParams.Add(ParameterNames.CreatorNote, comment);
            }

            return NotificationsCommonUtils.SerializeObject(messageParams);
        }

        protected string GetFilesInfoByXml(XmlNode nodeFiles)
        {
            TagBuilder tag = new TagBuilder("ul");
            tag.AddCssClass("notifications-vcsplugin-filelist");
            foreach (XmlNode childNode in nodeFiles.ChildNodes)
            {
                TagBuilder tag2 = new TagBuilder("li") {InnerHtml = Path.GetFileName(childNode.InnerText)};
                tag.InnerHtml += tag2;
            }
            return tag.ToString();
        }
        /// <summary>
        /// Keeps only the file names: children holding \src\a.cs and \src\b.cs give "a.cs,b.cs".
        /// </summary>
        protected string GetCommaSeparatedFilesByXml(XmlNode nodeFiles)
        {
            List<string> names = new List<string>();

            foreach (XmlNode childNode in nodeFiles.ChildNodes)
            {
                names.Add(Path.GetFileName(childNode.InnerText));
            }
            return string.Join(",", names);
        }

        protected TblProject GetProjectByDirectory(string repositoryName, string directoryName)
        {
            // A blank repository name or directory returns null without querying the repository.
            if (string.IsNullOrEmpty(repositoryName) || string.IsNullOrEmpty(directoryName)) return null;

            return repository.GetProjectByDirectory(repositoryName, directoryName);
        }

        /// <summary>
        /// Only the first file entry is used. For example, \src\app\Main.cs yields \src\app, and
        /// trimming the leading backslashes leaves src\app for the project lookup.
        /// </summary>
        protected string GetDirectoryPath(XmlNode filesNode)
        {
            if (filesNode == null || filesNode.ChildNodes.Count == 0) return string.Empty;
            string directory = Path.GetDirectoryName(filesNode.ChildNodes[0].InnerText);

            return (directory != null) ? directory.TrimStart('\\') : string.Empty;
        }

        protected TblUser GetUserByName(string name)
        {
            // A blank name returns null without querying the repository.
            if (string.IsNullOrEmpty(name)) return null;

            return repository.GetUserByName(name);
        }
    }
}

namespace Melnotro.DxpAppServer.NotificationsService.Classes.Mail
{
    using System.IO;
    using System.Xml.Serialization;

    internal partial class MailSmtp
    {
        /// <summary>
        /// Reads MailSettings from the XML file at XmlSettingPath, then sets the client up from them.
        /// </summary>
        protected void InitClientByXml()
        {
            using (var stream = File.OpenRead(settings.XmlSettingPath))
            {
                settings = (MailSettings)new XmlSerializer(typeof(MailSettings)).Deserialize(stream);
            }
            InitClientBySettings();
        }
    }
}

/*
 * Sends mail through System.Net.Mail, configuring one SmtpClient in the constructor and reusing it
 * for every message. A non-empty XmlSettingPath selects InitClientByXml; otherwise the client is
 * built from the individual MailSettings fields.
 */
namespace Melnotro.DxpAppServer.NotificationsService.Classes.Mail
{
    using System.IO;
    using System.Net;
    using System.Net.Mail;

    internal partial class MailSmtp : Mail
    {
        private SmtpClient client = null;
        private MailSettings settings;
        internal MailSmtp(MailSettings mailSettings)
        {
            settings = mailSettings;
            if (string.IsNullOrEmpty(mailSettings.XmlSettingPath))
            {
                InitClientBySettings();
            }
            else
            {
                InitClientByXml();
            }
        }

        /// <summary>
        /// The sender comes from settings.EmailFrom and the body is marked as HTML. MailAddress
        /// throws on a malformed address, which Mail.SendMail turns into a false result.
        /// </summary>
        public override void ProcessSendMail(string emailTo, string mailSubject, string mailBody)
        {
            var mailMessage = new MailMessage();
            mailMessage.IsBodyHtml = true;
            mailMessage.From = new MailAddress(settings.EmailFrom);
            mailMessage.To.Add(new MailAddress(emailTo));
            mailMessage.Subject = mailSubject;
            mailMessage.Body = mailBody;
            client.Send(mailMessage);
        }

        protected void InitClientBySettings()
        {
            client = new SmtpClient();

            client.DeliveryMethod = (SmtpDeliveryMethod)settings.DeliveryMethod;
            client.Credentials = new NetworkCredential(settings.UserName, settings.Password);
            // When a pickup directory is named and does not exist, it is created ahead of time so
            // that pickup delivery can write its files.
            if (!string.IsNullOrEmpty(settings.PickUpDirectory) && !Directory.Exists(settings.PickUpDirectory))
            {
                Directory.CreateDirectory(settings.PickUpDirectory);
            }
            client.PickupDirectoryLocation = settings.PickUpDirectory;
            client.EnableSsl = settings.EnableSsl;
            // SmtpClient rejects a port of zero or below, so a default MailSettings with Port 0
            // throws here, during construction.
            client.Port = settings.Port;
            client.Host = settings.Host;
        }
    }
}

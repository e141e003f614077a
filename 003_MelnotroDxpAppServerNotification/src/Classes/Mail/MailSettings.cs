/*
 * Holds the SMTP configuration that MailSmtp copies in. Because it is a struct it is copied by
 * value, so later changes to the caller's instance do not reach an existing sender.
 */
namespace Melnotro.DxpAppServer.NotificationsService.Classes.Mail
{
    public struct MailSettings
    {
        public string EmailFrom { get; set; }
        public MailDeliveryMethod DeliveryMethod { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool EnableSsl { get; set; }
        public int Port { get; set; }
        public string Host { get; set; }
        public string PickUpDirectory { get; set; }
        public string XmlSettingPath { get; set; }
    }
}

/*
 * Recipient name and address; Email is where Mail.SendMail delivers.
 */
namespace Melnotro.DxpAppServer.NotificationsService.Classes.TemplateContext
{
    public class TemplateContextAccount
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
    }
}

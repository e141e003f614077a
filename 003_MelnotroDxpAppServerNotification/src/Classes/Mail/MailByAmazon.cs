/*
 * Sends the rendered message through Amazon Simple Email Service, using the access key pair and
 * sender address fixed at construction. The constructor is internal, so instances come from
 * Mail.CreateAmazonSimpleMail.
 */
namespace Melnotro.DxpAppServer.NotificationsService.Classes.Mail
{
    using System.Collections.Generic;
    using Amazon;
    using Amazon.SimpleEmail;
    using Amazon.SimpleEmail.Model;

    public class MailByAmazon : Mail
    {
        private string accessKey;
        private string mailFrom;
        private string secretKey;

        internal MailByAmazon(string mailFrom, string amazonAccessKey, string amazonSecretKey)
        {
            this.mailFrom = mailFrom;
            accessKey = amazonAccessKey;
            secretKey = amazonSecretKey;
        }

        /// <summary>
        /// Builds a single-recipient request with an HTML-only body, then creates a new client in
        /// the US East 1 region for every message. Any service exception propagates to
        /// Mail.SendMail, which logs it and returns false.
        /// </summary>
        public override void ProcessSendMail(string emailTo, string mailSubject, string mailBody)
        {
            var destination = new Destination
                              {
                                  ToAddresses = new List<string> { emailTo }
                              };

            var body = new Body
                           {
                               Html = new Content(mailBody)
                           };

            var message = new Message(new Content(mailSubject), body);

            //create request
            var request = new SendEmailRequest
                          {
                              Source = mailFrom,
                              Destination = destination,
                              Message = message
                          };

            //create client Amazon SES
            var client = new AmazonSimpleEmailServiceClient(accessKey, secretKey, RegionEndpoint.USEast1);
            client.SendEmail(request);
        }
    }
}

// Stand-in for Amazon SES's client (AWSSDK.SimpleEmail is not served here): SendEmail hands the
// message to System.Net.Mail.SmtpClient with the host's default mail settings, so it lands where
// SMTP mail lands. RegionEndpoint comes from the served AWSSDK.Core.
using System.Collections.Generic;
using System.Configuration;
using System.Net.Configuration;
using System.Net.Mail;
using Amazon.SimpleEmail.Model;

namespace Amazon.SimpleEmail
{
    public class AmazonSimpleEmailServiceClient
    {
        public AmazonSimpleEmailServiceClient(string awsAccessKeyId, string awsSecretAccessKey, RegionEndpoint region)
        {
        }

        public void SendEmail(SendEmailRequest request)
        {
            var mailMessage = new MailMessage { From = new MailAddress(request.Source), IsBodyHtml = true };
            request.Destination.ToAddresses.ForEach(address => mailMessage.To.Add(address));
            mailMessage.Subject = request.Message.Subject.Data;
            mailMessage.Body = request.Message.Body.Html.Data;
            using (var client = new SmtpClient())
            {
                // Mono's SmtpClient takes only the network part of the default mail settings; their
                // delivery method and pickup folder are applied here.
                var settings = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
                client.DeliveryMethod = settings.DeliveryMethod;
                client.PickupDirectoryLocation = settings.SpecifiedPickupDirectory.PickupDirectoryLocation;
                client.Send(mailMessage);
            }
        }
    }
}

namespace Amazon.SimpleEmail.Model
{
    public class Destination
    {
        public List<string> ToAddresses { get; set; }
    }

    public class Content
    {
        public Content(string data)
        {
            Data = data;
        }

        public string Data { get; set; }
    }

    public class Body
    {
        public Content Html { get; set; }
    }

    public class Message
    {
        public Message(Content subject, Body body)
        {
            Subject = subject;
            Body = body;
        }

        public Content Subject { get; set; }
        public Body Body { get; set; }
    }

    public class SendEmailRequest
    {
        public string Source { get; set; }
        public Destination Destination { get; set; }
        public Message Message { get; set; }
    }
}

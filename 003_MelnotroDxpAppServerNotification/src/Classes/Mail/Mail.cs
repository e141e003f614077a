/*
 * Renders and sends one notification email per call. SendMail fills a TemplateContext from the
 * account and the parameters, then serializes it to an XML string. It runs that XML through two
 * XSLT files, chosen by the event source id, to get the subject and the body, and passes both to
 * the subclass's ProcessSendMail. The two factory methods choose the transport, Amazon SES or
 * SMTP. An exception anywhere along the way is logged and turned into a false result rather than
 * thrown.
 */
namespace Melnotro.DxpAppServer.NotificationsService.Classes.Mail
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Xml.Xsl;
    using Melnotro.DxpAppServer.NotificationsService.Classes.TemplateContext;
    using Melnotro.NetConfiguration.Classes;

    /// <summary>
    /// The member order matters: MailSmtp casts this enum straight to SmtpDeliveryMethod, so each
    /// position must line up with that framework enum's Network, SpecifiedPickupDirectory and
    /// PickupDirectoryFromIis values.
    /// </summary>
    public enum MailDeliveryMethod
    {
        Network,
        SpecifiedPickupDirectory,
        PickupDirectoryFromIis
    }

    public interface IMail
    {
        bool SendMail(string eventSourceId, string baseUri, TemplateContextAccount account,
            Dictionary<string, string> parameters);
    }

    public abstract class Mail : IMail
    {
        public static IMail CreateAmazonSimpleMail(string emailFrom, string amazonAccessKey, string amazonSecretKey)
        {
            return new MailByAmazon(emailFrom, amazonAccessKey, amazonSecretKey);
        }

        public static IMail CreateSmtp(MailSettings settings)
        {
            return new MailSmtp(settings);
        }

        /// <summary>
        /// Returns true only when rendering and ProcessSendMail both finish without an exception. A
        /// missing template file, malformed XSLT or a transport error is caught, logged with the
        /// recipient, and reported as false.
        /// </summary>
        public bool SendMail(string eventSourceGuid, string baseUri, TemplateContextAccount account,
            Dictionary<string, string> parameters)
        {
            try
            {
                // Account is assigned after the constructor runs, so it replaces the empty account
                // the constructor creates; the parameters are applied inside the constructor.
                var templateContext = new TemplateContext(baseUri, parameters) { Account = account };
                string xPathDocument = TemplateContextGetXPathDocument(templateContext);

                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // Both templates share one file name. For an id of abc, the files are
                // EmailTemplates/Subject/abc.xslt and EmailTemplates/Body/abc.xslt under the
                // application's base directory.
                string notificationFileName = string.Format("{0}.xslt", eventSourceGuid);
                string fileSubject = Path.Combine(baseDirectory, "EmailTemplates/Subject", notificationFileName);
                string fileBody = Path.Combine(baseDirectory, "EmailTemplates/Body", notificationFileName);

                string mailSubject = ProcessTemplate(xPathDocument, fileSubject);
                string mailBody = ProcessTemplate(xPathDocument, fileBody);

                ProcessSendMail(account.Email, mailSubject, mailBody);
                NLogHelper.Trace("Send email notification to '{0}' for user {1} {2}: success", account.Email,
                    account.FirstName, account.LastName);
                return true;
            }
            catch (Exception ex)
            {
                NLogHelper.Error("Send email notification to '{0}' for user {1} {2} failed, exception details:{3}{4}",
                    account.Email, account.FirstName, account.LastName, Environment.NewLine,
                    NLogHelper.GetExceptionDetails(ex));
                return false;
            }
        }

        public abstract void ProcessSendMail(string emailTo, string mailSubject, string mailBody);

        /// <summary>
        /// Serializes the whole context, including the nested Account, with XmlSerializer. Because
        /// the output goes to a StringWriter, the XML declaration names UTF-16, which matches the
        /// Encoding.Unicode bytes that ProcessTemplate feeds back in.
        /// </summary>
        protected string TemplateContextGetXPathDocument(TemplateContext templateContext)
        {
            var ser = new XmlSerializer(templateContext.GetType());
            var stringWriter = new StringWriter();
            var xmlWriter = XmlWriter.Create(stringWriter);
            ser.Serialize(xmlWriter, templateContext);
            var result = stringWriter.ToString();

            return result;
        }

        /// <summary>
        /// Loads the XSLT at templateFilePath fresh on every call, applies it to the context XML
        /// and returns the output as a single line.
        /// </summary>
        protected string ProcessTemplate(string xmlTemplateContext, string templateFilePath)
        {
            var xmlTemplateContextInBytes = Encoding.Unicode.GetBytes(xmlTemplateContext);
            using (var memoryStream = new MemoryStream())
            {
                memoryStream.Write(xmlTemplateContextInBytes, 0, xmlTemplateContextInBytes.Length);
                memoryStream.Seek(0, SeekOrigin.Begin);

                var xPathOfXmlTemplateContext = new System.Xml.XPath.XPathDocument(memoryStream);
                var templateTextReader = new XmlTextReader(templateFilePath);
                // With no resolver, the template reader does not fetch external entities or DTDs
                // referenced from the template file.
                templateTextReader.XmlResolver = null;
                var template = new XslCompiledTransform();
                template.Load(templateTextReader);
                templateTextReader.Close();
                using (var writerStream = new MemoryStream())
                {
                    var xmlTextWriter = new XmlTextWriter(writerStream, new UnicodeEncoding());
                    template.Transform(xPathOfXmlTemplateContext, null, xmlTextWriter);
                    xmlTextWriter.Close();

                    var resultBody = Encoding.Unicode.GetString(writerStream.ToArray());
                    // Line breaks are removed, not replaced by spaces, so the output lines Hello
                    // and World become HelloWorld; only leading and trailing whitespace is
                    // trimmed.
                    resultBody = resultBody.Replace("\r", "").Replace("\n", "").Trim();
                    return resultBody;
                }
            }
        }
    }
}

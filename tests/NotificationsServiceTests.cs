/*
 * These tests call NotificationsService's public methods with a session id whose file names the
 * user. Rows are set up directly through TestDatabase, and results are read back through the
 * service or with SQL. xUnit builds a new NotificationsServiceTests for each test, so each test
 * gets its own user and session. Rows left by other tests belong to other users, and the user
 * filter keeps them out. SendEmailsTests runs NotificationsManager.SendEmails and reads the mail
 * files it produces. It clears the pickup folder before each test and resets the mail settings
 * after it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Melnotro.DxpAppServer.NotificationsCommon;
using Melnotro.DxpAppServer.NotificationsService;
using Melnotro.DxpAppServer.NotificationsService.Classes;
using Melnotro.DxpAppServer.NotificationsService.Classes.DTO;
using Melnotro.NetConfiguration.Classes;
using Xunit;

namespace Tests
{
    public class NotificationsServiceTests
    {
        private readonly NotificationsService service = new NotificationsService();
        private readonly string user = TestDatabase.AddUser("reader");
        /// <summary>
        /// Assigned in the constructor body, which runs after the field initializers, so the user
        /// field is already set when the session is made.
        /// </summary>
        private readonly string session;

        public NotificationsServiceTests()
        {
            session = TestDatabase.NewSession(user);
        }

        /// <summary>
        /// The message text is JSON that the service renders as HTML. ProjectGuid "P-GUID" ends up
        /// in the link and ProjectHrid in the link text.
        /// </summary>
        private static string ProjectText(string hrid)
        {
            return NotificationsCommonUtils.SerializeObject(new { ProjectGuid = "P-GUID", ProjectHrid = hrid, CreatedByName = "bob" });
        }

        [Fact]
        public void SetFollowDataAddsAndDeletesFollowsThatCheckFollowDataSees()
        {
            // Ids are comma-separated. The first call follows A and B. The second follows A again
            // and unfollows B.
            service.SetFollowData(session, "PROJECT", "A-GUID,B-GUID", null);
            service.SetFollowData(session, "PROJECT", "A-GUID", "B-GUID");

            Assert.True(service.CheckFollowData(session, "A-GUID"));
            Assert.False(service.CheckFollowData(session, "B-GUID"));
            // Re-following A must not add a second row, so this user has exactly one NTF_FOLLOW
            // row.
            Assert.Single(TestDatabase.Query("SELECT 1 FROM NTF_FOLLOW WHERE USERGUID = @p0", user));

            // A follow that cannot be saved, here a GUID written in braces, longer than the column, is an error.
            Assert.ThrowsAny<Exception>(() => service.SetFollowData(session, "PROJECT", "{" + TestDatabase.NewGuid() + "}", null));
        }

        [Fact]
        public void GetNotificationsFiltersPagesAndCountsNewestFirst()
        {
            var start = DateTime.UtcNow.Date;
            for (int i = 0; i < 3; i++)
            {
                // Updates are dated start+0, +1 and +2 minutes. The delete is dated one minute
                // before start, so it sorts last. The other user's message must never appear.
                TestDatabase.AddNotification(user, TestDatabase.AddMessage(EventTypeCommon.ProjectUpdate, "P-GUID", ProjectText("Project" + i), start.AddMinutes(i)));
            }
            TestDatabase.AddNotification(user, TestDatabase.AddMessage(EventTypeCommon.ProjectDelete, "P-GUID", ProjectText("Gone"), start.AddMinutes(-1)));
            TestDatabase.AddNotification(TestDatabase.AddUser("other"), TestDatabase.AddMessage(EventTypeCommon.ProjectUpdate, "P-GUID", ProjectText("Other"), start));

            // With the ProjectUpdate filter, the user's messages are Project2, Project1 and
            // Project0, newest first. PageIndex 1 with PageSize 2 skips the first two and leaves
            // only Project0, which shows that page indexes start at 0.
            var searchParams = new NotificationsSearchParams { EventSourceId = EventTypeCommon.ProjectUpdate.GetGuid(), PageIndex = 1, PageSize = 2 };
            var page = service.GetNotifications(session, ref searchParams);

            // TotalCount is written back through ref and counts every filtered match (3), not just
            // the one item on the page.
            Assert.Equal(3, searchParams.TotalCount);
            var item = Assert.Single(page);
            Assert.Equal("Project <a href='http://localhost:8080/projectsmanagement/Projects/Details/P-GUID'>Project0</a> properties were changed", item.Text);

            searchParams = new NotificationsSearchParams();
            var hrids = new[] { "Project2", "Project1", "Project0", "Gone" };
            // Each text is mapped to the first hrid it contains. The expected list checks
            // newest-first order across event types, with the other user's message left out.
            Assert.Equal(hrids, service.GetNotifications(session, ref searchParams).Select(m => hrids.First(m.Text.Contains)));
            Assert.Equal(4, searchParams.TotalCount);

            // Dated start+5 minutes, this is the newest message, so a page of size 1 returns it.
            TestDatabase.AddNotification(user, TestDatabase.AddMessage(EventTypeCommon.ProjectCommits, "P-GUID",
                NotificationsCommonUtils.SerializeObject(new { ProjectGuid = "P-GUID", ProjectHrid = "Rocket", CommaSeparatedFiles = "Fish & Chips.txt,a<b>.cs" }), start.AddMinutes(5)));
            searchParams = new NotificationsSearchParams { PageSize = 1 };
            // Each name in CommaSeparatedFiles becomes a list item with HTML encoding: & becomes
            // &amp; and < > become &lt; &gt;.
            Assert.EndsWith("<li>Fish &amp; Chips.txt</li><li>a&lt;b&gt;.cs</li></ul>", Assert.Single(service.GetNotifications(session, ref searchParams)).Text);
        }

        [Fact]
        public void NotificationsAreCountedMarkedAsReadAndRemoved()
        {
            var update = TestDatabase.AddNotification(user, TestDatabase.AddMessage(EventTypeCommon.ProjectUpdate, "P-GUID", ProjectText("A"), DateTime.UtcNow));
            var delete = TestDatabase.AddNotification(user, TestDatabase.AddMessage(EventTypeCommon.ProjectDelete, "P-GUID", ProjectText("B"), DateTime.UtcNow));
            var unread = EventTypeCommon.Unread.GetGuid();

            // A null event source counts all of the user's notifications. A type GUID counts only
            // that type.
            Assert.Equal(2, service.GetNotificationCount(session, null));
            Assert.Equal(1, service.GetNotificationCount(session, EventTypeCommon.ProjectDelete.GetGuid()));
            service.MarkNotificationsAsRead(session, update);
            // Unread is used as a filter, not as a message type. After update is marked read, only
            // delete still counts.
            Assert.Equal(1, service.GetNotificationCount(session, unread));
            var searchParams = new NotificationsSearchParams { EventSourceId = unread };
            Assert.Equal(delete, Assert.Single(service.GetNotifications(session, ref searchParams)).Guid);

            // The ids are comma-separated. The rows are deleted from NTF_NOTIFICATIONS, not just
            // hidden, as the SQL check below confirms.
            service.RemoveNotifications(session, delete + "," + update);
            Assert.Equal(0, service.GetNotificationCount(session, null));
            Assert.Empty(TestDatabase.Query("SELECT 1 FROM NTF_NOTIFICATIONS WHERE USERGUID = @p0", user));
        }

        [Fact]
        public void AnUnknownSessionIsRefusedAndAnEmptyIdListThrows()
        {
            // Assert.Throws needs the exact type. An unknown session gives ApplicationException, a
            // null session gives ArgumentException, and an empty or null id list gives a plain
            // Exception.
            Assert.Throws<ApplicationException>(() => service.GetNotificationCount("unknown session", null));
            Assert.Throws<ArgumentException>(() => service.CheckFollowData(null, "A-GUID"));
            Assert.Throws<Exception>(() => service.MarkNotificationsAsRead(session, ""));
            Assert.Throws<Exception>(() => service.RemoveNotifications(session, null));
        }
    }

    public class SendEmailsTests : IDisposable
    {
        private readonly string mailFolder = AppsServerConfigWrapper.Instance.SmtpPickUpDirectory;

        public SendEmailsTests()
        {
            // The pickup folder is emptied so a test sees only mail written during it, and so the
            // Amazon test can check that the folder was never created.
            if (Directory.Exists(mailFolder))
            {
                Directory.Delete(mailFolder, true);
            }
        }

        public void Dispose()
        {
            // These two settings are changed by single tests. Clearing them sends later tests back
            // to the configured pickup directory.
            AppsServerConfigWrapper.Instance.SmtpSettingsXmlPath = null;
            AppsServerConfigWrapper.Instance.AmazonAccessKey = null;
        }

        private static int EmailSent(string notificationGuid)
        {
            // Reads the first column of the first row, so the notification must exist, and
            // EMAILSENT must come back as an int.
            return (int)TestDatabase.Query("SELECT EMAILSENT FROM NTF_NOTIFICATIONS WHERE GUID = @p0", notificationGuid)[0][0];
        }

        [Fact]
        public void AnUnsentNotificationIsMailedWithItsEventsTemplatesAndMarkedSent()
        {
            var user = TestDatabase.AddUser("mailreader");
            var text = NotificationsCommonUtils.SerializeObject(new { ProjectGuid = "P-GUID", ProjectHrid = "Rocket", CreatedByName = "bob" });
            // emailSent: 0 leaves the notification waiting to be mailed. SendEmails is expected to
            // set it to 1.
            var update = TestDatabase.AddNotification(user, TestDatabase.AddMessage(EventTypeCommon.ProjectUpdate, "P-GUID", text, DateTime.UtcNow), emailSent: 0);
            var create = TestDatabase.AddNotification(user, TestDatabase.AddMessage(EventTypeCommon.ProjectCreate, "P-GUID", text, DateTime.UtcNow), emailSent: 0);

            NotificationsManager.SendEmails();

            Assert.Equal(1, EmailSent(update));
            Assert.Equal(1, EmailSent(create));
            // Unsent notifications from earlier tests can also be mailed in this run, so the file
            // is picked by this user's address. Assert.Single demands exactly one such file.
            var mail = File.ReadAllText(Assert.Single(Directory.GetFiles(mailFolder), m => File.ReadAllText(m).Contains("mailreader@example.com")));
            // Spaces in the encoded header show up as =20.
            Assert.Contains("Project=20Rocket=20properties=20were=20changed", mail);
            // The body starts after the first blank line. The leading CRLFs are whitespace that
            // Convert.FromBase64String skips.
            var body = Encoding.UTF8.GetString(Convert.FromBase64String(mail.Substring(mail.IndexOf("\r\n\r\n"))));
            // "mailreader Tester" is the first and last name that TestDatabase.AddUser writes.
            Assert.Contains("<p>Hello mailreader Tester,</p><p>Project <a href=\"http://localhost:8080/projectsmanagement/Projects/Details/P-GUID\">Rocket</a> properties were changed.</p>", body);
        }

        [Fact]
        public void MailGoesThroughAmazonWhenItsKeysAreSet()
        {
            var sesFolder = Path.Combine(Path.GetTempPath(), "notifications-tests", "ses-mail");
            Directory.CreateDirectory(sesFolder);
            AppsServerConfigWrapper.Instance.AmazonAccessKey = "key";
            AppsServerConfigWrapper.Instance.AmazonSecretKey = "secret";
            var notification = TestDatabase.AddNotification(TestDatabase.AddUser("sesreader"), TestDatabase.AddMessage(EventTypeCommon.ProjectDelete, "P-GUID",
                NotificationsCommonUtils.SerializeObject(new { ProjectHrid = "Rocket" }), DateTime.UtcNow), emailSent: 0);

            NotificationsManager.SendEmails();

            Assert.Equal(1, EmailSent(notification));
            // The test reads mail sent through Amazon from sesFolder, found by the recipient's
            // address.
            Assert.Contains(Directory.GetFiles(sesFolder), m => File.ReadAllText(m).Contains("sesreader@example.com"));
            // The pickup folder was deleted in the constructor and must still be missing, so the
            // SMTP pickup path was not used.
            Assert.False(Directory.Exists(mailFolder));
        }

        [Fact]
        public void SmtpSettingsComeFromTheXmlFileWhenItIsNamed()
        {
            var xmlFolder = Path.Combine(Path.GetTempPath(), "notifications-tests", "xml-mail");
            var xmlPath = Path.Combine(Path.GetTempPath(), "notifications-tests", "mail.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(xmlPath));
            // The XML settings switch delivery to a pickup folder of their own and set the sender
            // address.
            File.WriteAllText(xmlPath, "<MailSettings><EmailFrom>xml@localhost</EmailFrom><DeliveryMethod>SpecifiedPickupDirectory</DeliveryMethod>" +
                "<Port>25</Port><Host>localhost</Host><PickUpDirectory>" + xmlFolder + "</PickUpDirectory></MailSettings>");
            AppsServerConfigWrapper.Instance.SmtpSettingsXmlPath = xmlPath;
            var user = TestDatabase.AddUser("xmlreader");
            var notification = TestDatabase.AddNotification(user, TestDatabase.AddMessage(EventTypeCommon.ProjectDelete, "P-GUID",
                NotificationsCommonUtils.SerializeObject(new { ProjectHrid = "Rocket" }), DateTime.UtcNow), emailSent: 0);

            NotificationsManager.SendEmails();

            Assert.Equal(1, EmailSent(notification));
            // The From header comes from EmailFrom in the XML file, not from the default settings.
            Assert.Contains(Directory.GetFiles(xmlFolder), m => File.ReadAllText(m).Contains("From: xml@localhost"));
        }
    }
}

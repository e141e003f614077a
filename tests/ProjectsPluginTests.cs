/*
 * These tests feed ProjectsChannel events to a running ProjectsPlugin through TestEvents. Each
 * event pairs a numeric EventType with the project's fields. The tests then check the NTF_MESSAGE
 * row written for the project GUID and the notifications made from it. The plugin is started once
 * and shared by all tests of the class. Each test gets a new author and project GUID, so a query
 * by OBJECTGUID sees only its own rows.
 */
using System;
using System.Linq;
using Melnotro.DxpAppServer.NotificationPlugins.ProjectsPlugin;
using Melnotro.DxpAppServer.NotificationsCommon;
using Xunit;

namespace Tests
{
    public class ProjectsPluginTests
    {
        /// <summary>
        /// Static, so one started plugin serves every test instance xUnit creates.
        /// </summary>
        private static readonly ProjectsPlugin plugin = TestEvents.Started(new ProjectsPlugin(TestEvents.Parameters));
        private readonly string author = TestDatabase.AddUser("author");
        private readonly string project = TestDatabase.NewGuid();

        private static object Event(int eventType, object project)
        {
            return new { EventType = eventType, Object = project };
        }

        [Fact]
        public void AnUpdateOfAFollowedProjectIsOneMessageForEachFollower()
        {
            var follower = TestDatabase.AddUser("follower");
            var secondFollower = TestDatabase.AddUser("second follower");
            TestDatabase.AddFollow(follower, project);
            TestDatabase.AddFollow(secondFollower, project);
            TestDatabase.AddFollow(TestDatabase.AddUser("other"), TestDatabase.NewGuid());

            // The first event's message fails to save (no author); the next one of the batch is still written.
            TestEvents.ProcessTogether("ProjectsChannel", Event(1, new { GUID = project, HRID = "Rocket", LASTMODIFIEDBYGUID = (string)null, LASTMODIFIEDAT = "2026-12-01T09:00:00" }),
                Event(1, new { GUID = project, HRID = "Rocket", LASTMODIFIEDBYGUID = author, LASTMODIFIEDAT = "2026-12-01T10:00:00" }));

            // Only the second event's message exists. Event type 1 becomes ProjectUpdate.
            var message = Assert.Single(TestDatabase.Query("SELECT GUID, EVENTSOURCEID, TEXT, CREATEDBYGUID FROM NTF_MESSAGE WHERE OBJECTGUID = @p0", project));
            Assert.Equal(EventTypeCommon.ProjectUpdate.GetGuid(), message[1]);
            Assert.Contains("\"ProjectHrid\":\"Rocket\"", (string)message[2]);
            // CreatedByName is the author's user name, found from LASTMODIFIEDBYGUID, which is
            // also stored as CREATEDBYGUID.
            Assert.Contains("\"CreatedByName\":\"author\"", (string)message[2]);
            Assert.Equal(author, message[3]);
            // Exactly the two followers of this project are notified. The follower of an unrelated
            // GUID is not.
            Assert.Equal(new[] { follower, secondFollower }.OrderBy(m => m), TestDatabase.NotifiedUsers((string)message[0]).Keys.OrderBy(m => m));
        }

        [Fact]
        public void ADeleteNeedsNoModificationTimeAndAForkIsACreate()
        {
            var fork = TestDatabase.NewGuid();
            // Event type 2 is a delete and has no LASTMODIFIEDAT.
            TestEvents.Process("ProjectsChannel", Event(2, new { GUID = project, HRID = "Rocket", LASTMODIFIEDBYGUID = author }));
            // Event type 4 carries SOURCEPROJECTGUID and is stored as a ProjectCreate under the
            // fork's own GUID.
            TestEvents.Process("ProjectsChannel", Event(4, new { GUID = fork, HRID = "Rocket 2", LASTMODIFIEDBYGUID = author, LASTMODIFIEDAT = "2026-12-01T10:00:00", SOURCEPROJECTGUID = project }));

            var delete = Assert.Single(TestDatabase.Query("SELECT EVENTSOURCEID, CREATEDAT FROM NTF_MESSAGE WHERE OBJECTGUID = @p0", project));
            Assert.Equal(EventTypeCommon.ProjectDelete.GetGuid(), delete[0]);
            // With no modification time, CREATEDAT must fall within the last minute of UTC time,
            // that is, when the event was processed.
            Assert.InRange((DateTime)delete[1], DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            Assert.Equal(EventTypeCommon.ProjectCreate.GetGuid(), Assert.Single(TestDatabase.Query("SELECT EVENTSOURCEID FROM NTF_MESSAGE WHERE OBJECTGUID = @p0", fork))[0]);
        }

        [Fact]
        public void AnExpiredEventAndAnUnknownEventTypeAreAcknowledgedAndWriteNothing()
        {
            var content = new { GUID = project, HRID = "Rocket", LASTMODIFIEDBYGUID = author, LASTMODIFIEDAT = "2026-12-01T10:00:00" };
            // This event is dated 16 days back. The test expects the plugin to treat such an event
            // as expired.
            TestEvents.Process("ProjectsChannel", Event(1, content), DateTime.UtcNow.AddDays(-16));
            TestEvents.Process("ProjectsChannel", Event(42, content));

            Assert.Empty(TestDatabase.Query("SELECT 1 FROM NTF_MESSAGE WHERE OBJECTGUID = @p0", project));
        }
    }
}

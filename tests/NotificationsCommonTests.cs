/*
 * These tests check the shared notification helpers against the configured database. The follower
 * test runs the insert SQL from NotificationsCommonUtils, then reads back the rows for one message
 * GUID. It checks who is notified and the EMAILSENT value under each SendMailEnabled setting. The
 * event-type test checks lookup by GUID with its fallback, and the parent-to-children list. The
 * session test checks that SessionValidator keeps its session id until the session file behind it
 * disappears.
 */
using System.IO;
using System.Linq;
using Melnotro.DxpAppServer.NotificationsCommon;
using Melnotro.DxpAppServer.NotificationsCommon.Data;
using Melnotro.NetConfiguration.Classes;
using Xunit;

namespace Tests
{
    public class NotificationsCommonTests
    {
        [Fact]
        public void InsertIntoNotificationsReachesFollowersOfTheObjectAndOfItsParentOnly()
        {
            string objectGuid = TestDatabase.NewGuid(), parentGuid = TestDatabase.NewGuid();
            var objectFollower = TestDatabase.AddUser("object follower");
            var parentFollower = TestDatabase.AddUser("parent follower");
            var otherFollower = TestDatabase.AddUser("other follower");
            TestDatabase.AddFollow(objectFollower, objectGuid);
            TestDatabase.AddFollow(parentFollower, parentGuid);
            // A follower of an unrelated GUID must not be reached, so the insert is shown to
            // select only the object's and the parent's followers.
            TestDatabase.AddFollow(otherFollower, TestDatabase.NewGuid());

            // Each pass uses a fresh message GUID, so the second pass reads only its own rows and
            // not those from the first pass.
            foreach (var sendMailEnabled in new[] { true, false })
            {
                AppsServerConfigWrapper.Instance.SendMailEnabled = sendMailEnabled;
                var messageGuid = TestDatabase.NewGuid();
                using (var context = NotificationsCommonUtils.GetDataContext<BaseDbContext>())
                {
                    context.Database.ExecuteSqlCommand(NotificationsCommonUtils.GetInsertIntoNotificationsSql(),
                        NotificationsCommonUtils.GetDbParameter("messageGuid", messageGuid),
                        NotificationsCommonUtils.GetDbParameter("objectGuid", objectGuid),
                        NotificationsCommonUtils.GetDbParameter("parentObjectGuid", parentGuid));

                    var notified = context.Notifications.Where(m => m.MessageGuid == messageGuid).ToList();
                    Assert.Equal(new[] { objectFollower, parentFollower }.OrderBy(m => m), notified.Select(m => m.UserGuid).OrderBy(m => m));
                    // The expected EMAILSENT is 0 when mail is enabled, leaving the row for
                    // mailing, and 1 when it is disabled.
                    Assert.All(notified, m => Assert.Equal(sendMailEnabled ? 0 : 1, m.EmailSent));
                }
            }
            // The configuration is a process-wide singleton read by other tests, so the flag is
            // set back to true.
            AppsServerConfigWrapper.Instance.SendMailEnabled = true;
        }

        [Fact]
        public void EventTypesAreFoundByGuidAndByParent()
        {
            Assert.Equal(EventTypeCommon.ProjectDelete, NotificationsCommonUtils.GetEventTypeByGuid(EventTypeCommon.ProjectDelete.GetGuid()));
            // An unknown GUID gives Root rather than null or an exception.
            Assert.Equal(EventTypeCommon.Root, NotificationsCommonUtils.GetEventTypeByGuid("unknown"));
            Assert.Equal(EventTypeCommon.ProjectComments, NotificationsCommonUtils.GetEventTypeByGuid(EventTypeCommon.ProjectComments.GetGuid()));
            // The children must come back in exactly this order, because Assert.Equal compares the
            // arrays element by element.
            Assert.Equal(new[]
            {
                EventTypeCommon.ComponentRevisionStateChange, EventTypeCommon.ComponentRelease, EventTypeCommon.ComponentDelete
            }, EventTypeCommon.Component.GetChilds().ToArray());
            Assert.Empty(EventTypeCommon.Root.GetChilds());
        }

        [Fact]
        public void SessionValidatorLogsInOnceAndAgainWhenTheSessionNoLongerValidates()
        {
            // SessionValidator signs in as the configured system user, so that user must exist
            // first.
            TestDatabase.EnsureSystemUser();
            var sessionId = SessionValidator.GetSessionId();
            // Each session is a file named by its id in the IndetityServiceUrl folder, the same
            // layout TestDatabase.NewSession writes.
            var sessionFile = Path.Combine(AppsServerConfigWrapper.Instance.IndetityServiceUrl, sessionId);
            Assert.True(File.Exists(sessionFile));
            // A second call returns the same id, so no new sign-in happens while the session file
            // exists.
            Assert.Equal(sessionId, SessionValidator.GetSessionId());

            // Removing the file makes the session fail validation, so the next call must sign in
            // again and get a different id.
            File.Delete(sessionFile);
            var newSessionId = SessionValidator.GetSessionId();
            Assert.NotEqual(sessionId, newSessionId);
            Assert.True(File.Exists(Path.Combine(AppsServerConfigWrapper.Instance.IndetityServiceUrl, newSessionId)));
        }
    }
}

/*
 * Drives the vault events plugin end to end. Each test seeds the test database with users, an item
 * in a folder, a revision and follows, then posts vault events to the "VaultChannel" folder
 * through TestEvents. It then reads the single NTF_MESSAGE row written about a given object,
 * together with its notified users. One plugin instance serves the whole class, so every test
 * makes its own GUIDs and users and looks messages up by object GUID. Posting waits until the
 * plugin acknowledges the event, so the database checks that follow see the finished result.
 */
using System.IO;
using System.Linq;
using Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin;
using Melnotro.DxpAppServer.NotificationsCommon;
using Melnotro.NetConfiguration.Classes;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    public class VaultEventsPluginTests
    {
        /// <summary>
        /// Content type on which a release counts as a release to the space; a release with any
        /// other content type writes no message about the item.
        /// </summary>
        private const string SpaceContentType = "CB3C11C4-E317-11DF-B822-12313F0024A2";
        /// <summary>
        /// Static, so it is created and initialized once, when the class is first used, and keeps
        /// reading its channel for every test afterwards.
        /// </summary>
        private static readonly VaultEventsPlugin plugin = TestEvents.Started(new VaultEventsPlugin(TestEvents.Parameters));
        private readonly string author = TestDatabase.AddUser("author");
        private readonly string folder = TestDatabase.NewGuid();
        private readonly string item;
        private readonly string revision;
        private readonly string itemFollower = TestDatabase.AddUser("item follower");
        private readonly string folderFollower = TestDatabase.AddUser("folder follower");

        public VaultEventsPluginTests()
        {
            item = TestDatabase.AddItem("ITEM-1", folder);
            revision = TestDatabase.AddRevision(item, "ITEM-1-REV-2");
            TestDatabase.AddFollow(itemFollower, item);
            TestDatabase.AddFollow(folderFollower, folder);
            // Another user follows an unrelated object, so the exact-equality checks on notified
            // users show that followers of other objects are left out.
            TestDatabase.AddFollow(TestDatabase.AddUser("other"), TestDatabase.NewGuid());
        }

        /// <summary>
        /// Builds a Release event for the test revision of the test item, made by author; the tests
        /// vary only its content type.
        /// </summary>
        private object Release(string contentType)
        {
            return new
            {
                EventName = "Release",
                Revision = new { GUID = revision, HRID = "ITEM-1-REV-2", LastModifiedAt = "2026-12-01T10:00:00", LastModifiedByGUID = author, ContentTypeGUID = contentType, ItemGUID = item },
                Item = new { CratedByGUID = author }
            };
        }

        /// <returns>the event type, the text and the notified users of the one message about the object</returns>
        private static (string EventSourceId, string Text, string[] Users) MessageAbout(string objectGuid)
        {
            // Assert.Single fails unless exactly one message was written about the object, so a
            // duplicate is caught as well as a missing one.
            var message = Assert.Single(TestDatabase.Query("SELECT GUID, EVENTSOURCEID, TEXT FROM NTF_MESSAGE WHERE OBJECTGUID = @p0", objectGuid));
            // Users are sorted so that the comparison with an expected list, sorted the same way,
            // does not depend on the order the plugin stored them in.
            return ((string)message[1], (string)message[2], TestDatabase.NotifiedUsers((string)message[0]).Keys.OrderBy(m => m).ToArray());
        }

        private string[] ItemAndFolderFollowers
        {
            get { return new[] { itemFollower, folderFollower }.OrderBy(m => m).ToArray(); }
        }

        [Fact]
        public void AReleaseOfARevisionOfAProjectIsAProjectReleaseForTheProjectsFollowers()
        {
            var project = TestDatabase.NewGuid();
            var projectFollower = TestDatabase.AddUser("project follower");
            TestDatabase.Execute("INSERT INTO PJS_PROJECT (GUID, HRID) VALUES (@p0, 'Rocket')", project);
            // Links the revision to the project through the managed project revision parameter;
            // the release is then reported about the project, to the project's follower only.
            TestDatabase.Execute("INSERT INTO ALU_ITEMREVISIONPARAMETER (GUID, HRID, PARAMETERVALUE, ITEMREVISIONGUID) VALUES (@p0, @p1, @p2, @p3)",
                TestDatabase.NewGuid(), Constants.ManagedProjectGuidRevisionParam, project, revision);
            TestDatabase.AddFollow(projectFollower, project);

            TestEvents.Process("VaultChannel", Release(SpaceContentType));

            var message = MessageAbout(project);
            Assert.Equal(EventTypeCommon.ProjectRelease.GetGuid(), message.EventSourceId);
            Assert.Contains("\"ProjectHrid\":\"Rocket\"", message.Text);
            Assert.Equal(new[] { projectFollower }, message.Users);
        }

        [Fact]
        public void AReleaseToTheSpaceIsAComponentReleaseForTheFollowersOfTheItemAndItsFolder()
        {
            // Process returns only after the plugin has acknowledged the event, so the empty
            // result below means it was handled and wrote no message.
            TestEvents.Process("VaultChannel", Release(TestDatabase.NewGuid()));
            Assert.Empty(TestDatabase.Query("SELECT 1 FROM NTF_MESSAGE WHERE OBJECTGUID = @p0", item));

            TestEvents.Process("VaultChannel", Release(SpaceContentType));

            var message = MessageAbout(item);
            Assert.Equal(EventTypeCommon.ComponentRelease.GetGuid(), message.EventSourceId);
            Assert.Contains("\"ItemHrid\":\"ITEM-1\"", message.Text);
            Assert.Equal(ItemAndFolderFollowers, message.Users);
        }

        [Fact]
        public void AStateChangeIsAMessageUnlessItLeavesAnInitialState()
        {
            string initial = TestDatabase.NewGuid(), draft = TestDatabase.NewGuid(), released = TestDatabase.NewGuid();
            // Only 'New' is an initial state; 'Start' leads from it to 'Draft', and 'Release'
            // leads from 'Draft' to 'Released'.
            TestDatabase.Execute("INSERT INTO ALU_LIFECYCLESTATE (GUID, HRID, ISINITIALSTATE) VALUES (@p0, 'New', 1), (@p1, 'Draft', 0), (@p2, 'Released', 0)", initial, draft, released);
            string fromInitial = TestDatabase.NewGuid(), fromDraft = TestDatabase.NewGuid();
            TestDatabase.Execute("INSERT INTO ALU_LIFECYCLESTATETRANSITION (GUID, HRID, LIFECYCLESTATEBEFOREGUID, LIFECYCLESTATEAFTERGUID) VALUES (@p0, 'Start', @p1, @p2), (@p3, 'Release', @p2, @p4)",
                fromInitial, initial, draft, fromDraft, released);
            object Change(string transition) => new
            {
                EventName = "RevisionStateChange",
                Item = new { ItemRevisionGUID = revision, LastModifiedByGUID = author, LastModifiedAt = "2026-12-01T10:00:00", LifeCycleStateTransitionGUID = transition, Note = "done" }
            };

            // Leaving the initial state writes nothing; the later transition from Draft writes one
            // message with both state names and the note.
            TestEvents.Process("VaultChannel", Change(fromInitial));
            Assert.Empty(TestDatabase.Query("SELECT 1 FROM NTF_MESSAGE WHERE OBJECTGUID = @p0", item));

            TestEvents.Process("VaultChannel", Change(fromDraft));
            var message = MessageAbout(item);
            Assert.Equal(EventTypeCommon.ComponentRevisionStateChange.GetGuid(), message.EventSourceId);
            Assert.Contains("\"LifeCycleStateBefore\":\"Draft\",\"LifeCycleStateAfter\":\"Released\",\"CreatorNote\":\"done\"", message.Text);
            Assert.Equal(ItemAndFolderFollowers, message.Users);
        }

        [Fact]
        public void ADeleteIsAComponentDeleteForTheFollowersOfTheItemAndItsFolder()
        {
            // The two deletes below differ only in their modifier.
            object Delete(string by) => new
            {
                EventName = "Delete",
                Item = new { GUID = item, HRID = "ITEM-1", FolderGUID = folder, ItemRevisionGUID = revision, ItemRevisionHRID = "ITEM-1-REV-2", LastModifiedByGUID = by, LastModifiedAt = "2026-12-01T10:00:00" }
            };

            // The first delete's message fails to save (no author); the next one of the batch is still written.
            TestEvents.ProcessTogether("VaultChannel", Delete(null), Delete(author));

            var message = MessageAbout(item);
            Assert.Equal(EventTypeCommon.ComponentDelete.GetGuid(), message.EventSourceId);
            Assert.Contains("\"RevisionHrid\":\"ITEM-1-REV-2\"", message.Text);
            Assert.Equal(ItemAndFolderFollowers, message.Users);
        }

        [Fact]
        public void AReminderNotifiesTheTasksAssignedUsersAndGroupMembers()
        {
            string assignee = TestDatabase.AddUser("assignee"), member = TestDatabase.AddUser("member"), group = TestDatabase.NewGuid(), task = TestDatabase.NewGuid();
            TestDatabase.AddMembership(member, group);
            // The task is written to the tasks service folder as its GUID plus ".json"; it names
            // the revision and assigns one user and one group.
            Directory.CreateDirectory(AppsServerConfigWrapper.Instance.TasksServiceUrl);
            File.WriteAllText(Path.Combine(AppsServerConfigWrapper.Instance.TasksServiceUrl, task + ".json"), JsonConvert.SerializeObject(new
            {
                ObjectGuid = revision, ObjectHrid = "ITEM-1-REV-2",
                Assignee = new { Users = new[] { new { Guid = assignee } }, Groups = new[] { new { Guid = group } } }
            }));

            TestEvents.Process("VaultChannel", new { EventName = "RemindApprovalRequest", TaskGuid = task, CreatedByGuid = author, Message = "still waiting" });

            // The message is about the task's object, the revision, while its text carries the
            // item found from that revision.
            var message = MessageAbout(revision);
            Assert.Equal(EventTypeCommon.LifecycleApprovalRequestRemind.GetGuid(), message.EventSourceId);
            Assert.Contains("\"CreatorNote\":\"still waiting\",\"ItemGuid\":\"" + item + "\",\"ItemHrid\":\"ITEM-1\"", message.Text);
            // The assigned user and the group's member are notified, each once.
            Assert.Equal(new[] { assignee, member }.OrderBy(m => m), message.Users);
        }
    }
}

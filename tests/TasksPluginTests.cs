/*
 * These tests feed lifecycle requests on TasksChannel to a running TasksPlugin. Each request
 * targets a revision whose item exists in ALU_ITEM and ALU_ITEMREVISION, so the plugin can look up
 * the item's HRID. The tests check the single NTF_MESSAGE row for the revision and the users
 * notified. Those users should be the assigned users plus the active members of the assigned
 * groups, with each user notified once.
 */
using System.Linq;
using Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin;
using Melnotro.DxpAppServer.NotificationsCommon;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class TasksPluginTests
    {
        /// <summary>
        /// Static, so one started plugin serves every test instance.
        /// </summary>
        private static readonly TasksPlugin plugin = TestEvents.Started(new TasksPlugin(TestEvents.Parameters));
        private readonly string author = TestDatabase.AddUser("author");
        /// <summary>
        /// Each test instance makes its own item and revision, so messages are found by this
        /// revision's GUID alone.
        /// </summary>
        private readonly string revision = TestDatabase.AddRevision(TestDatabase.AddItem("ITEM-1", TestDatabase.NewGuid()), "ITEM-1-REV-2");

        /// <summary>
        /// Every request gets a new TaskGuid.
        /// </summary>
        private object Request(string action, string users, string groups)
        {
            return new
            {
                Action = action, TaskGuid = TestDatabase.NewGuid(), ObjectHrid = "ITEM-1-REV-2", CreatedByGuid = author, CreatedByName = "author",
                CreatedAt = "2026-12-01T10:00:00", ObjectGuid = revision, TargetUserGuids = users, TargetRoleGuids = groups,
                LifeCycleStateBeforeHrid = "Draft", LifeCycleStateAfterHrid = "Review", CreatorNote = "please look"
            };
        }

        /// <summary>
        /// Demands exactly one message for the revision and returns its notified users, sorted for
        /// comparison.
        /// </summary>
        private string[] NotifiedUsersOfTheRevision()
        {
            var message = Assert.Single(TestDatabase.Query("SELECT GUID FROM NTF_MESSAGE WHERE OBJECTGUID = @p0", revision));
            return TestDatabase.NotifiedUsers((string)message[0]).Keys.OrderBy(m => m).ToArray();
        }

        [Fact]
        public void ARequestNotifiesTheAssignedUsersAndTheActiveMembersOfTheAssignedGroups()
        {
            string user = TestDatabase.AddUser("assignee"), member = TestDatabase.AddUser("member"), inactive = TestDatabase.AddUser("inactive");
            var group = TestDatabase.NewGuid();
            TestDatabase.AddMembership(member, group);
            // The assignee is also a group member and must still be notified only once.
            // NotifiedUsers would throw on a second row for the same user.
            TestDatabase.AddMembership(user, group);
            // ACTIVE 0 marks a membership that must not be notified.
            TestDatabase.AddMembership(inactive, group, 0);

            // The first request's message fails to save (no author); the next one of the batch is still written.
            var unsaved = JObject.FromObject(Request("LifecycleRequestCreate", user, group));
            // A null author makes this first request's message fail to save.
            unsaved["CreatedByGuid"] = JValue.CreateNull();
            TestEvents.ProcessTogether("TasksChannel", unsaved, Request("LifecycleRequestCreate", user, group));

            var message = Assert.Single(TestDatabase.Query("SELECT EVENTSOURCEID, TEXT FROM NTF_MESSAGE WHERE OBJECTGUID = @p0", revision));
            // The LifecycleRequestCreate action is stored as LifecycleApprovalRequestCreate.
            Assert.Equal(EventTypeCommon.LifecycleApprovalRequestCreate.GetGuid(), message[0]);
            Assert.Contains("\"RevisionHrid\":\"ITEM-1-REV-2\"", (string)message[1]);
            // ItemHrid "ITEM-1" is looked up from the revision's item. It is not in the request.
            Assert.Contains("\"ItemHrid\":\"ITEM-1\"", (string)message[1]);
            Assert.Contains("\"CreatorNote\":\"please look\"", (string)message[1]);
            Assert.Equal(new[] { user, member }.OrderBy(m => m), NotifiedUsersOfTheRevision());
        }

        [Fact]
        public void AnEmptyGroupListOrUserListStillNotifies()
        {
            string user = TestDatabase.AddUser("assignee"), member = TestDatabase.AddUser("member");
            var group = TestDatabase.NewGuid();
            TestDatabase.AddMembership(member, group);

            // An empty group list leaves only the assigned user.
            TestEvents.Process("TasksChannel", Request("LifecycleRequestComplete", user, ""));
            Assert.Equal(new[] { user }, NotifiedUsersOfTheRevision());

            // The earlier message is removed so the single-message check below sees only the next
            // request's message.
            TestDatabase.Execute("DELETE FROM NTF_MESSAGE WHERE OBJECTGUID = @p0", revision);
            TestEvents.Process("TasksChannel", Request("LifecycleRequestReject", "", group));
            Assert.Equal(new[] { member }, NotifiedUsersOfTheRevision());
        }

        [Fact]
        public void AnActionWithNoParserIsSkippedAndAcknowledged()
        {
            // The test expects Archive to have no parser and to write nothing.
            TestEvents.Process("TasksChannel", Request("LifecycleRequestArchive", author, ""));

            Assert.Empty(TestDatabase.Query("SELECT 1 FROM NTF_MESSAGE WHERE OBJECTGUID = @p0", revision));
        }
    }
}

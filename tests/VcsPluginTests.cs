/*
 * Drives the version control plugin end to end: a commit log written as XML is posted to the "svn"
 * channel. The plugin finds the project from the log's repository name and the folder of its
 * files, checks the author against the users, and writes one project commits message for the
 * project's followers. Each test instance seeds one repository holding two projects, and the
 * result is read back from NTF_MESSAGE by project GUID.
 */
using System.Linq;
using Melnotro.DxpAppServer.NotificationPlugins.VcsPlugin;
using Melnotro.DxpAppServer.NotificationsCommon;
using Xunit;

namespace Tests
{
    public class VcsPluginTests
    {
        private static readonly VcsPlugin plugin = TestEvents.Started(new VcsPlugin(TestEvents.Parameters));
        /// <summary>
        /// Made unique per test instance, because the plugin is shared and the database keeps rows
        /// from earlier tests.
        /// </summary>
        private readonly string authorName = "committer " + TestDatabase.NewGuid();
        private readonly string repository = "repository " + TestDatabase.NewGuid();
        private readonly string project = TestDatabase.NewGuid();

        public VcsPluginTests()
        {
            TestDatabase.AddUser(authorName);
            var repositoryGuid = TestDatabase.NewGuid();
            TestDatabase.Execute("INSERT INTO VCS_REPOSITORY (GUID, HRID) VALUES (@p0, @p1)", repositoryGuid, repository);
            // Two projects sit in the same repository, so the plugin has to pick the project by
            // repository path.
            TestDatabase.Execute("INSERT INTO PJS_PROJECT (GUID, HRID, REPOSITORYGUID, REPOSITORYPATH) VALUES (@p0, 'Rocket', @p1, 'trunk\\rocket'), (@p2, 'Other', @p1, 'trunk\\other')",
                project, repositoryGuid, TestDatabase.NewGuid());
        }

        private string Log(string author, params string[] files)
        {
            return "<log><RepositoryName>" + repository + "</RepositoryName><Author>" + author + "</Author><Files>" +
                string.Concat(files.Select(m => "<File>" + m + "</File>")) + "</Files><Comment>fixed the engine</Comment></log>";
        }

        [Fact]
        public void ACommitLogIsAProjectCommitsMessageForTheFollowersOfTheProjectOfItsFolder()
        {
            string follower = TestDatabase.AddUser("follower"), secondFollower = TestDatabase.AddUser("second follower");
            TestDatabase.AddFollow(follower, project);
            TestDatabase.AddFollow(secondFollower, project);

            TestEvents.Process("svn", Log(authorName, @"\trunk\rocket\src\engine.cs", @"\trunk\rocket\README"));

            var message = Assert.Single(TestDatabase.Query("SELECT GUID, EVENTSOURCEID, TEXT FROM NTF_MESSAGE WHERE OBJECTGUID = @p0", project));
            Assert.Equal(EventTypeCommon.ProjectCommits.GetGuid(), message[1]);
            // Only the file names, without their folders, are joined by commas.
            Assert.Contains("\"CommaSeparatedFiles\":\"engine.cs,README\",\"CreatorNote\":\"fixed the engine\"", (string)message[2]);
            Assert.Equal(new[] { follower, secondFollower }.OrderBy(m => m), TestDatabase.NotifiedUsers((string)message[0]).Keys.OrderBy(m => m));
        }

        [Fact]
        public void AReleaseInfoFileAnUnknownAuthorOrAFolderOfNoProjectWriteNothing()
        {
            // Each log fails one condition: it includes a ReleaseInfo file, its author is no user,
            // or its folder 'trunk\rockets' only begins like the project's path.
            TestEvents.Process("svn", Log(authorName, @"\trunk\rocket\src\engine.cs", @"\trunk\rocket\Rocket.ReleaseInfo"));
            TestEvents.Process("svn", Log("nobody " + TestDatabase.NewGuid(), @"\trunk\rocket\src\engine.cs"));
            TestEvents.Process("svn", Log(authorName, @"\trunk\rockets\engine.cs"));

            Assert.Empty(TestDatabase.Query("SELECT 1 FROM NTF_MESSAGE WHERE OBJECTGUID = @p0", project));
        }
    }
}

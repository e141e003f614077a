/*
 * Runs the whole service through start.sh as a separate process, with a copy of the settings that
 * points its event folders and logs into a temp run folder. After the ProjectsChannel folder
 * appears, the test sends one project update and checks that a follower was notified. It then
 * stops the service with SIGTERM and reads its log for the plugin unload line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Melnotro.NetConfiguration.Classes;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void TheStartLoadsThePluginsThatProcessTheirEventsAndTheStopUnloadsThem()
        {
            // The service signs in as the system user, so that user must exist before it starts.
            TestDatabase.EnsureSystemUser();
            var run = Path.Combine(Path.GetTempPath(), "notifications-tests", "run");
            var eds = Path.Combine(run, "eds");
            Directory.CreateDirectory(run);
            // The settings are copied so that only EdsServiceUrl and LogFolder change. The service
            // finds the copy through APPSSERVER_SETTINGS.
            var settings = JObject.Parse(File.ReadAllText(AppsServerConfigWrapper.SettingsPath));
            settings["EdsServiceUrl"] = eds;
            settings["LogFolder"] = Path.Combine(run, "logs");
            File.WriteAllText(Path.Combine(run, "AppsServer.json"), settings.ToString());

            var start = new ProcessStartInfo("bash", "start.sh")
            {
                WorkingDirectory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..")),
                UseShellExecute = false
            };
            start.EnvironmentVariables["RUN"] = run;
            start.EnvironmentVariables["PORT"] = "8091";
            start.EnvironmentVariables["APPSSERVER_SETTINGS"] = Path.Combine(run, "AppsServer.json");
            using (var process = Process.Start(start))
            {
                try
                {
                    // Waits up to 180 one-second steps for the channel folder. If it never
                    // appears, the loop just ends and the assertions below fail.
                    for (int i = 0; i < 180 && !Directory.Exists(Path.Combine(eds, "ProjectsChannel")); i++)
                    {
                        Thread.Sleep(1000);
                    }

                    var project = TestDatabase.NewGuid();
                    var follower = TestDatabase.AddUser("follower");
                    TestDatabase.AddFollow(follower, project);
                    // This overload takes the eds folder, so the event goes to the running
                    // service, not to a plugin in this process.
                    TestEvents.Process(eds, "ProjectsChannel",
                        new { EventType = 1, Object = new { GUID = project, HRID = "Rocket", LASTMODIFIEDBYGUID = follower, LASTMODIFIEDAT = "2026-12-01T10:00:00" } });

                    var message = Assert.Single(TestDatabase.Query("SELECT GUID FROM NTF_MESSAGE WHERE OBJECTGUID = @p0", project));
                    Assert.Contains(follower, TestDatabase.NotifiedUsers((string)message[0]).Keys);
                }
                finally
                {
                    // kill -TERM asks the service to stop in order. The process then gets up to 30
                    // seconds to exit before the log is read.
                    Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                    process.WaitForExit(30000);
                }
            }
            // This line is in the log only if the stop unloaded ProjectsPlugin's app domain.
            Assert.Contains("UnLoadAppDomain with plugin 'ProjectsPlugin': success", File.ReadAllText(Path.Combine(run, "logs", "NotificationsService.log")));
        }
    }
}

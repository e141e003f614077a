// Stand-in for the platform's sign-in service client (Melnotro.Sdk.DxpAppServer; its server does
// not run here). IndetityServiceUrl names a folder of sessions: one file per session id, holding
// the GUID of the session's user (IDS_USER.GUID).
using System;
using System.IO;

namespace Melnotro.Sdk.DxpAppServer
{
    public class IDSUser
    {
        public string UserId { get; set; }
    }

    public class IDSSession
    {
        public string SessionId { get; set; }
        public IDSUser User { get; set; }
    }

    public class IDSClient
    {
        private readonly string folder;

        public IDSClient(string url)
        {
            folder = url;
        }

        /// <returns>the session with its user, or null for an unknown session id</returns>
        public IDSSession ValidateSession(string sessionId, string applicationName)
        {
            var file = Path.Combine(folder, sessionId);
            if (!File.Exists(file))
            {
                return null;
            }
            return new IDSSession { SessionId = sessionId, User = new IDSUser { UserId = File.ReadAllText(file).Trim() } };
        }

        /// <summary>
        /// Starts a session for the IDS_USER row of that user name.
        /// </summary>
        public IDSSession Login(string userName, string password, string hostName, bool persistent)
        {
            var userGuid = StubDatabase.QueryFirst("SELECT GUID FROM IDS_USER WHERE USERNAME = @userName", "userName", userName,
                record => record.GetString(0));
            if (userGuid == null)
            {
                throw new ApplicationException(string.Format("Unknown user '{0}'", userName));
            }

            var session = new IDSSession { SessionId = Guid.NewGuid().ToString().ToUpper(), User = new IDSUser { UserId = userGuid } };
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, session.SessionId), userGuid);
            return session;
        }
    }
}

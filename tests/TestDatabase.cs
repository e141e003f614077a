/*
 * Test helpers that write rows and read them back on the configured database, each call on its own
 * connection, with positional parameters named p0, p1 and so on. They also write session files,
 * add users, follows, messages, notifications, group memberships and vault items, and collect the
 * users notified of a message. The assembly attribute turns off parallel runs for all test classes
 * here. The classes share the database, the configuration singleton and the mail and session
 * folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melnotro.DxpAppServer.NotificationsCommon;
using Melnotro.NetConfiguration.Classes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Rows for the tests, written and read with parameterized SQL on the configured database.
    /// </summary>
    public static class TestDatabase
    {
        public static string NewGuid()
        {
            // An upper-case 36-character hyphenated GUID. NotificationsServiceTests wraps one in
            // braces to get 38 characters.
            return Guid.NewGuid().ToString().ToUpper();
        }

        public static void Execute(string sql, params object[] values)
        {
            // ExecuteReader also runs statements that return no rows, so writes reuse Query and
            // discard the empty result.
            Query(sql, values);
        }

        /// <returns>every row, each as its column values</returns>
        public static List<object[]> Query(string sql, params object[] values)
        {
            var rows = new List<object[]>();
            using (var connection = AppsServerConfigWrapper.Instance.CreateConnection(true))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                // Values are bound by position as @p0, @p1, and so on. A statement may use one
                // name twice, as AddUser does with @p1.
                for (int i = 0; i < values.Length; i++)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "p" + i;
                    parameter.Value = values[i];
                    command.Parameters.Add(parameter);
                }
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        // A NULL column comes back as DBNull, not null.
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        public static string AddUser(string userName)
        {
            var guid = NewGuid();
            // The first name is the user name and the last name is "Tester", and the address ends
            // in @example.com. The mail tests look for exactly these.
            Execute("INSERT INTO IDS_USER (GUID, USERNAME, FIRSTNAME, LASTNAME, EMAIL) VALUES (@p0, @p1, @p1, 'Tester', @p2)",
                guid, userName, userName + "@example.com");
            return guid;
        }

        public static void AddFollow(string userGuid, string objectGuid)
        {
            Execute("INSERT INTO NTF_FOLLOW (GUID, USERGUID, OBJECTKIND, OBJECTGUID) VALUES (@p0, @p1, 'KIND', @p2)",
                NewGuid(), userGuid, objectGuid);
        }

        public static string AddMessage(EventTypeCommon eventType, string objectGuid, string text, DateTime createdAt)
        {
            var guid = NewGuid();
            // CREATEDBYGUID is a fresh GUID with no IDS_USER row behind it.
            Execute("INSERT INTO NTF_MESSAGE (GUID, EVENTSOURCEID, CREATEDAT, CREATEDBYGUID, TEXT, OBJECTGUID) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                guid, eventType.GetGuid(), createdAt, NewGuid(), text, objectGuid);
            return guid;
        }

        /// <summary>
        /// By default a notification is unread and already mailed, so SendEmails passes it by
        /// unless emailSent is 0.
        /// </summary>
        public static string AddNotification(string userGuid, string messageGuid, int messageRead = 0, int emailSent = 1)
        {
            var guid = NewGuid();
            Execute("INSERT INTO NTF_NOTIFICATIONS (GUID, USERGUID, MESSAGEGUID, EMAILSENT, MESSAGEREAD) VALUES (@p0, @p1, @p2, @p3, @p4)",
                guid, userGuid, messageGuid, emailSent, messageRead);
            return guid;
        }

        /// <returns>the id of a new session of the user in the sign-in stand-in's folder</returns>
        public static string NewSession(string userGuid)
        {
            var sessionId = NewGuid();
            Directory.CreateDirectory(AppsServerConfigWrapper.Instance.IndetityServiceUrl);
            // The session file is named by the session id and holds the user's GUID.
            File.WriteAllText(Path.Combine(AppsServerConfigWrapper.Instance.IndetityServiceUrl, sessionId), userGuid);
            return sessionId;
        }

        public static void AddMembership(string userGuid, string groupGuid, int active = 1)
        {
            Execute("INSERT INTO IDS_GROUPMEMBERSHIP (USERGUID, GROUPGUID, ACTIVE) VALUES (@p0, @p1, @p2)", userGuid, groupGuid, active);
        }

        /// <returns>the GUID of a new vault item of that folder</returns>
        public static string AddItem(string hrid, string folderGuid)
        {
            var guid = NewGuid();
            // CONTENTTYPEGUID is a fresh GUID each time.
            Execute("INSERT INTO ALU_ITEM (GUID, HRID, CONTENTTYPEGUID, FOLDERGUID) VALUES (@p0, @p1, @p2, @p3)", guid, hrid, NewGuid(), folderGuid);
            return guid;
        }

        /// <returns>the GUID of a new revision of the item</returns>
        public static string AddRevision(string itemGuid, string hrid)
        {
            var guid = NewGuid();
            Execute("INSERT INTO ALU_ITEMREVISION (GUID, HRID, ITEMGUID) VALUES (@p0, @p1, @p2)", guid, hrid, itemGuid);
            return guid;
        }

        /// <returns>the users notified of the message, with EMAILSENT</returns>
        public static Dictionary<string, int> NotifiedUsers(string messageGuid)
        {
            var users = new Dictionary<string, int>();
            foreach (var row in Query("SELECT USERGUID, EMAILSENT FROM NTF_NOTIFICATIONS WHERE MESSAGEGUID = @p0", messageGuid))
            {
                // Dictionary.Add throws if the same user has two notifications for the message, so
                // callers also check that there are no duplicates.
                users.Add((string)row[0], (int)row[1]);
            }
            return users;
        }

        /// <summary>
        /// The system user that SessionValidator signs in as.
        /// </summary>
        public static void EnsureSystemUser()
        {
            var name = AppsServerConfigWrapper.Instance.SystemUserName;
            // Matched by USERNAME, so the user is added only once. AddUser gives it a random GUID.
            if (Query("SELECT 1 FROM IDS_USER WHERE USERNAME = @p0", name).Count == 0)
            {
                AddUser(name);
            }
        }
    }
}

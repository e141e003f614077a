// Stand-in for the platform's Melnotro.NetConfiguration library (not served by any registry):
// the settings every application domain reads, from the one JSON file named by the environment
// variable APPSSERVER_SETTINGS (else AppsServer.json in the domain's base folder).
using System;
using System.Data.Common;
using System.IO;
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json;
using Npgsql;

namespace Melnotro.NetConfiguration.Classes
{
    public enum DatabaseType
    {
        Firebird,
        Oracle,
        Postgres
    }

    public class AppsServerConfigWrapper
    {
        private static readonly Lazy<AppsServerConfigWrapper> instance = new Lazy<AppsServerConfigWrapper>(Load);

        public static AppsServerConfigWrapper Instance
        {
            get { return instance.Value; }
        }

        public static string SettingsPath
        {
            get
            {
                return Environment.GetEnvironmentVariable("APPSSERVER_SETTINGS")
                       ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppsServer.json");
            }
        }

        private static AppsServerConfigWrapper Load()
        {
            return JsonConvert.DeserializeObject<AppsServerConfigWrapper>(File.ReadAllText(SettingsPath));
        }

        public DatabaseType DbType { get; set; }
        public string DbUserName { get; set; }
        public string ConnectionString { get; set; }
        public bool SendMailEnabled { get; set; }
        public string IndetityServiceUrl { get; set; }
        public string SystemUserName { get; set; }
        public string SystemUserPassword { get; set; }
        public string WebServiceUrl { get; set; }
        public string EdsServiceUrl { get; set; }
        public string VaultServiceUrl { get; set; }
        public string TasksServiceUrl { get; set; }
        public string CheckMailIntervalInMs { get; set; }
        public string CheckNotificationsIntervalInMs { get; set; }
        public string LogFolder { get; set; }
        public string EmailFrom { get; set; }
        public string AmazonAccessKey { get; set; }
        public string AmazonSecretKey { get; set; }
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string SmtpUserName { get; set; }
        public string SmtpPassword { get; set; }
        public bool SmtpEnableSsl { get; set; }
        public string SmtpPickUpDirectory { get; set; }
        public string SmtpSettingsXmlPath { get; set; }

        /// <summary>
        /// A new, closed connection for DbType; pooling turns the provider's connection pool on or
        /// off. No Oracle client is served, so Oracle has none.
        /// </summary>
        public DbConnection CreateConnection(bool pooling)
        {
            switch (DbType)
            {
                case DatabaseType.Postgres:
                    return new NpgsqlConnection(new NpgsqlConnectionStringBuilder(ConnectionString) { Pooling = pooling }.ToString());
                case DatabaseType.Firebird:
                    return new FbConnection(new FbConnectionStringBuilder(ConnectionString) { Pooling = pooling }.ToString());
                default:
                    throw new NotSupportedException(string.Format("No connection for database type '{0}'", DbType));
            }
        }
    }
}

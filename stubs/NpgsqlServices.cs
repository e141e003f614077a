// Stand-in for an Entity Framework 6 provider for PostgreSQL (none is served for EF6): EF's own
// SqlProviderServices writes each command, whose text is adapted to PostgreSQL and run as an
// NpgsqlCommand with the same parameters. Registered for the invariant name Npgsql in each config.
using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.SqlServer;
using System.Text.RegularExpressions;
using Npgsql;

namespace Stubs
{
    public class NpgsqlServices : DbProviderServices
    {
        public static readonly NpgsqlServices Instance = new NpgsqlServices();

        private const string ManifestToken = "2008";

        /// <summary>
        /// This stub fixes the token at "2008" and maps types through the SQL Server manifest,
        /// whereas Npgsql's EF6 provider uses its own PostgreSQL manifest.
        /// </summary>
        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return ManifestToken;
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return SqlProviderServices.Instance.GetProviderManifest(ManifestToken);
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            // This stub has EF's SQL Server generator write each command and then rewrites the
            // text in ToPostgres, which handles only brackets, bit literals, INSERT/DELETE
            // keywords and TOP; Npgsql's EF6 provider writes PostgreSQL SQL directly.
            return new PostgresCommandDefinition(SqlProviderServices.Instance.CreateCommandDefinition(providerManifest, commandTree));
        }

        private class PostgresCommandDefinition : DbCommandDefinition
        {
            private readonly DbCommandDefinition sqlServerDefinition;

            public PostgresCommandDefinition(DbCommandDefinition sqlServerDefinition)
            {
                this.sqlServerDefinition = sqlServerDefinition;
            }

            public override DbCommand CreateCommand()
            {
                var sqlServerCommand = sqlServerDefinition.CreateCommand();
                var command = new NpgsqlCommand(ToPostgres(sqlServerCommand.CommandText));
                foreach (DbParameter parameter in sqlServerCommand.Parameters)
                {
                    command.Parameters.Add(new NpgsqlParameter(parameter.ParameterName, parameter.Value ?? DBNull.Value)
                    {
                        Direction = parameter.Direction,
                        DbType = parameter.DbType == DbType.StringFixedLength ? DbType.String : parameter.DbType
                    });
                }
                return command;
            }
        }

        private static string ToPostgres(string sql)
        {
            sql = sql.Replace("[dbo].", "").Replace("[", "").Replace("]", "")
                .Replace("cast(1 as bit)", "true").Replace("cast(0 as bit)", "false");
            sql = Regex.Replace(sql, @"^INSERT (?!INTO)", "INSERT INTO ", RegexOptions.Multiline);
            sql = Regex.Replace(sql, @"^DELETE (?!FROM)", "DELETE FROM ", RegexOptions.Multiline);

            Match top;
            while ((top = Regex.Match(sql, @"SELECT TOP \(([^)]+)\) ")).Success)
            {
                // The SELECT ends at the parenthesis that closes the one it stands in, or at the end.
                int end = top.Index + top.Length, depth = 0;
                for (; end < sql.Length && depth >= 0; end++)
                {
                    depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0;
                }
                if (depth < 0)
                {
                    end--;
                }
                sql = sql.Substring(0, end) + " LIMIT " + top.Groups[1].Value + sql.Substring(end);
                sql = sql.Remove(top.Index + "SELECT ".Length, top.Length - "SELECT ".Length);
            }
            return sql;
        }
    }
}

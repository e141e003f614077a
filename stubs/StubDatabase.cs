// Part of the stand-ins for the platform's servers: reads the tables that those servers share
// with this program, through the configured connection.
using System;
using System.Data;
using Melnotro.NetConfiguration.Classes;

namespace Melnotro.Sdk.DxpAppServer
{
    internal static class StubDatabase
    {
        /// <returns>the first row read by read, or default when there is none</returns>
        public static T QueryFirst<T>(string sql, string parameterName, string value, Func<IDataRecord, T> read)
        {
            using (var connection = AppsServerConfigWrapper.Instance.CreateConnection(true))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                var parameter = command.CreateParameter();
                parameter.ParameterName = parameterName;
                parameter.Value = value;
                command.Parameters.Add(parameter);
                using (var reader = command.ExecuteReader())
                {
                    return reader.Read() ? read(reader) : default(T);
                }
            }
        }
    }
}

// Stand-in for Oracle.DataAccess.Client.OracleParameter (Oracle's client is not served): a plain
// DbParameter holding a name and a value.
using System.Data;
using System.Data.Common;

namespace Oracle.DataAccess.Client
{
    /// <summary>
    /// Type is not inferred from value here, unlike Oracle's client, which infers it.
    /// </summary>
    public class OracleParameter : DbParameter
    {
        public OracleParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; }
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override string SourceColumn { get; set; }
        public override object Value { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override int Size { get; set; }

        public override void ResetDbType()
        {
            DbType = DbType.String;
        }
    }
}

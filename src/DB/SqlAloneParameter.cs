/*
 * Immutable holder for one named SQL Server parameter, the SqlDbType counterpart of
 * SqliteAloneParameter. The name, value, length and type are fixed at construction and read
 * through ISqlAloneParameter<SqlDbType>.
 */
using System.Data;

namespace JalvaDor.DB
{
    public class SqlAloneParameter : ISqlAloneParameter<SqlDbType>
    {
        private string _paramname;
        private object _paramvalue;
        private SqlDbType _type;
        private int _valueLength;

        public string paramname { get { return _paramname; } }

        public object paramvalue { get { return _paramvalue; } }

        public SqlDbType type { get { return _type; } }

        public int valueLength { get { return _valueLength; } }

        /// <summary>
        /// Omitting the type gives SqlDbType.Binary. valuelength is kept exactly as passed.
        /// </summary>
        public SqlAloneParameter(string paramname, object paramvalue, int valuelength, SqlDbType type = SqlDbType.Binary)
        {
            _paramname = paramname;
            _paramvalue = paramvalue;
            _valueLength = valuelength;
            _type = type;
        }
    }
}

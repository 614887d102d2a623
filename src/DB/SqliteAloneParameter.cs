/*
 * Immutable holder for one named parameter typed with DbType. The name, value, declared length and
 * type are fixed by the constructor and read back through ISqlAloneParameter<DbType>.
 */
using System.Data;

namespace JalvaDor.DB
{
    public class SqliteAloneParameter : ISqlAloneParameter<DbType>
    {
        private string _paramname;
        private object _paramvalue;
        private DbType _type;
        private int _valueLength;

        public string paramname { get { return _paramname; } }

        public object paramvalue { get { return _paramvalue; } }

        public DbType type { get { return _type; } }

        public int valueLength { get { return _valueLength; } }

        /// <summary>
        /// Omitting the type gives DbType.Binary. valuelength is stored as passed, with no check
        /// against the actual size of paramvalue.
        /// </summary>
        public SqliteAloneParameter(string paramname, object paramvalue, int valuelength, DbType type = DbType.Binary)
        {
            _paramname = paramname;
            _paramvalue = paramvalue;
            _valueLength = valuelength;
            _type = type;
        }
    }
}

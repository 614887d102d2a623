/*
 * Carries one command and its database name through a stored procedure call or transaction,
 * together with the first error recorded along the way; isException is true whenever an error has
 * been stored.
 */
using System;
using MySql.Data.MySqlClient;

namespace JalvaDor.DB
{
    public class MySqlProdureParameter:IProdureParameter<MySqlCommand>, IDisposable
    {
        private MySqlCommand _command;
        public MySqlCommand command { get { return _command; } }
        private string _dbName;
        public string dbName { get { return _dbName; } }
        public Exception exception
        {
            get;
            set;
        }
        public bool isException { get { return exception != null; } }

        private MySqlProdureParameter()
        {

        }
        internal MySqlProdureParameter(MySqlCommand mysqlcommand, string dbName)
        {
            _command = mysqlcommand;
            _dbName = dbName;
        }

        /// <summary>
        /// Only drops the reference, so command returns null afterwards; the command and its
        /// connection are not disposed here.
        /// </summary>
        public void Dispose()
        {
            _command = null;
        }
    }

    /// <summary>
    /// Holds the name, value, type and size of one parameter for TransactionAddSql; the values are
    /// fixed at construction, and the type defaults to Binary.
    /// </summary>
    public class MySqlAloneParameter : ISqlAloneParameter<MySqlDbType>
    {
        private string _paramname;
        public string paramname { get { return _paramname; } }
        private object _paramvalue;
        public object paramvalue { get { return _paramvalue; } }
        private MySqlDbType _type;
        public MySqlDbType type { get { return _type; } }
        private int _valueLength;
        public int valueLength { get { return _valueLength; } }

        public MySqlAloneParameter(string paramname, object paramvalue, int valuelength, MySqlDbType type = MySqlDbType.Binary)
        {
            _paramname = paramname;
            _paramvalue = paramvalue;
            _valueLength = valuelength;
            _type = type;
        }
    }
}

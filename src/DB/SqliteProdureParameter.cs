/*
 * Carries a SQLite command, its database name and the first error recorded while a transaction
 * runs; isException reports whether an error is stored.
 */
using System;
using System.Data.SQLite;

namespace JalvaDor.DB
{
    public class SqliteProdureParameter : IProdureParameter<SQLiteCommand>, IDisposable
    {
        private SQLiteCommand _sqlitecommand;
        public SQLiteCommand command { get { return _sqlitecommand; } }
        private string _dbName;
        public string dbName { get { return _dbName; } }
        public Exception exception
        {
            get;
            set;
        }
        public bool isException { get { return exception != null; } }

        private SqliteProdureParameter()
        {

        }
        internal SqliteProdureParameter(SQLiteCommand sqlitecommand, string dbName)
        {
            _sqlitecommand = sqlitecommand;
            _dbName = dbName;
        }

        /// <summary>
        /// Only drops the reference; the command itself is not disposed here.
        /// </summary>
        public void Dispose()
        {
            _sqlitecommand = null;
        }
    }
}

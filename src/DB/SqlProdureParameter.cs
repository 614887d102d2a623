/*
 * Wraps a SqlCommand together with the database name it targets and a settable exception slot. A
 * caller can build a procedure call and later test isException to learn whether running it failed.
 */
using System.Data.SqlClient;

namespace JalvaDor.DB
{
    public class SqlProdureParameter : IProdureParameter<SqlCommand>
    {
        private SqlCommand _sqlcommand;
        private string _dbName;

        public SqlCommand command
        {
            get { return _sqlcommand; }
        }

        public string dbName
        {
            get { return _dbName; }
        }
        public System.Exception exception { get; set; }

        public bool isException { get { return exception != null; } }

        /// <summary>
        /// Private, so the only way to get an instance is the internal constructor, which only code
        /// inside this assembly can call.
        /// </summary>
        private SqlProdureParameter() { }

        internal SqlProdureParameter(SqlCommand sqlcommand, string dbName)
        {
            _sqlcommand = sqlcommand;
            _dbName = dbName;
        }

        /// <summary>
        /// Only clears the held reference, so command returns null afterwards. Nothing is called on
        /// the SqlCommand itself.
        /// </summary>
        public void Dispose() 
        {
            _sqlcommand = null;
        }
    }
}

/*
 * Talks to a MySQL server through a private connection pool that limits how many connections exist
 * and how many idle ones are kept. Queries get a connection through GetConnection, which spins
 * until the pool hands one out. Execute then opens it, switches it to the requested database, runs
 * the command with timed retries and returns the connection to the pool in its finally block.
 * Stored procedures and transactions carry their command in a MySqlProdureParameter:
 * BeginProcedure, AddParam, then SubProcedure; or BeginTransaction, any number of
 * TransactionAddSql calls, then SubTransaction, which commits or rolls back and releases the
 * connection. It also writes stored routines out as .sql files and runs .sql files or whole
 * folders.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MySql.Data.MySqlClient;
using System.Data;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using JalvaDor.Model;

namespace JalvaDor.DB
{
    /// <summary>
    /// 作用：数据库访问处理:MySql
    /// </summary>  
    public class MySQL : SqlEx<MySqlConnection, MySqlCommand, MySqlDbType, MySqlParameter>
    {
        /// <summary>
        /// Keeps idle connections in a concurrent queue and counts the connections it has created
        /// and not yet disposed. surviveCountSize caps that count and cacheCount caps the idle
        /// queue, and 0 means no cap for either.
        /// </summary>
        private class ConnectionPool : IConnectionPool<MySqlConnection>
        {
            private readonly string _connstr;
            private readonly int _capsize;
            private readonly int _surviveCountSize;
            /// <summary>
            /// Read and changed only through Interlocked, since TakeOut and the PutInto tasks
            /// update it from different threads.
            /// </summary>
            private long _surviveCount;

            string IConnectionPool<MySqlConnection>.connecStr { get { return _connstr; } }
            int IPool<MySqlConnection>.capSize { get { return _capsize; } }
            int IPool<MySqlConnection>.surviveCountSize { get { return _surviveCountSize; } }
            int IPool<MySqlConnection>.capCount { get { return _conns.Count; } }
            int IPool<MySqlConnection>.surviveCount { get { return (int)Interlocked.Read(ref _surviveCount); } }
            ConcurrentQueue<MySqlConnection> IConnectionPool<MySqlConnection>.conns
            {
                get
                {
                    return _conns;
                }
            }

            private readonly ConcurrentQueue<MySqlConnection> _conns = new ConcurrentQueue<MySqlConnection>();

            public ConnectionPool(SqlConfig config)
            {
                _capsize = config.cacheCount;
                _surviveCountSize = config.surviveCountSize;
                // The database name is left empty here and TakeOut appends it for each new
                // connection. Execute and BeginTransaction still call ChangeDatabase, because a
                // reused connection may have been created for another database.
                _connstr = string.Format("server={0};port={1};user={2};password={3};AllowUserVariables={4};pooling=true;database=", 
                    config.host, config.port, config.username, config.pwd, config.AllowUserVariables);
            }

            /// <summary>
            /// Only the first argument is used, and it must be a string; otherwise null comes back,
            /// which GetConnection treats the same as a full pool.
            /// </summary>
            public MySqlConnection TakeOut(params object[] dbbase)
            {
                if (dbbase.Length == 0)
                {
                    return null;
                }
                string cdbbase = dbbase[0] as string;
                if (cdbbase == null)
                {
                    return null;
                }

                MySqlConnection conn;
                // An idle connection is reused whatever database it was made for; a null entry is
                // dropped, and a new connection is created instead.
                if (_conns.TryDequeue(out conn) && conn != null)
                {
                    return conn;
                }
                Debug.Debug.Info("创建一链接!" + _conns.Count);
                // Reserves a slot first, then undoes it if over the cap. Example: with
                // surviveCountSize 3 and three connections alive, the increment gives 4 > 3, so
                // the count goes back to 3 and null is returned; with surviveCountSize 0 the check
                // never fails.
                if (Interlocked.Increment(ref _surviveCount) > _surviveCountSize && _surviveCountSize > 0)
                {
                    Interlocked.Decrement(ref _surviveCount);
                    return null;
                }
                // The new connection is not opened here; Execute or BeginTransaction opens it.
                return new MySqlConnection(_connstr + cdbbase);
            }

            public void PutInto(MySqlConnection conn)
            {
                // Runs on a pool task, so the connection may reach the queue only after this
                // method returns; a caller waiting in GetConnection picks it up on a later round.
                Task.Factory.StartNew(() =>
                {
                    // When the idle queue is full, the connection is disposed and its slot in
                    // _surviveCount is freed, so a new one can be created later.
                    if (_capsize == 0 || _conns.Count < _capsize)
                    {
                        _conns.Enqueue(conn);
                    }
                    else
                    {
                        conn.Dispose();
                        Interlocked.Decrement(ref _surviveCount);
                    }
                });
            }
        }

        private ConnectionPool _ConnPool;

        public override IConnectionPool<MySqlConnection> connPool
        {
            get { return _ConnPool; }
        }
        /// <summary>
        /// Copies the retry settings from config and rejects negative values with
        /// ArgumentException; the pool is built before these checks run.
        /// </summary>
        public MySQL(SqlConfig config)
        {
            _ConnPool = new ConnectionPool(config);
            this.errorTryAgainCount = config.errorTryAgainCount;
            this.errorAgainTimeInc = config.errorAgainTimeInc;
            this.errorAgainTime = config.errorAgainTime;
            if (this.errorTryAgainCount < 0)
            {
                throw new ArgumentException("errorTryAgainCount 不能小于 0");
            }
            if (this.errorAgainTimeInc < 0)
            {
                throw new ArgumentException("errorAgainTimeInc 不能小于 0");
            }
            if (this.errorAgainTime < 0)
            {
                throw new ArgumentException("errorAgainTime 不能小于 0");
            }
        }

        /// <summary>
        /// Polls the pool every 2 ms until it yields a connection, logging a warning on each miss.
        /// dbbase must not be null, since TakeOut returns null for it and this loop would keep
        /// waiting.
        /// </summary>
        public override MySqlConnection GetConnection(string dbbase)
        {
            while (true)
            {
                MySqlConnection conn = _ConnPool.TakeOut(dbbase);
                if (conn == null)
                {
                    Debug.Debug.Warning("链接数超过上限");
                }
                else
                {
                    return conn;
                }
                Thread.Sleep(2);
            }
        }

        /// <summary>
        /// The command's connection comes from the pool but is not opened; SubProcedure opens it
        /// through Execute and switches to spp.dbName.
        /// </summary>
        public override IProdureParameter<MySqlCommand> BeginProcedure(string dbbase, string procedure)
        {
            if (this._ConnPool == null)
            {
                throw new Exception("you dont hava init");
            }
            MySqlCommand cmd = new MySqlCommand(procedure, GetConnection(dbbase));
            MySqlProdureParameter spp = new MySqlProdureParameter(cmd, dbbase);
            cmd.CommandType = CommandType.StoredProcedure;
            return spp;
        }
        public override void AddParam(IProdureParameter<MySqlCommand> spp, string paramName, object value, MySqlDbType type,
            ParameterDirection pd = ParameterDirection.Input)
        {
            if (spp == null || spp.command == null)
            {
                throw new Exception("param spp null");
            }
            // The direction decides whether the value is sent, read back, or both; SubProcedure
            // reads every parameter's Value after execution, so output values come back there.
            MySqlParameter mp = spp.command.Parameters.Add(paramName, type);
            mp.Direction = pd;
            // A null value is sent as DBNull.Value, which the provider passes as SQL NULL.
            if (value == null)
            {
                mp.Value = DBNull.Value;
            }
            else
            {
                mp.Value = value;
            }
        }

        /// <summary>
        /// Runs the procedure, which also returns the connection to the pool, then copies every
        /// parameter, input and output alike, into a dictionary keyed by its name. spp is disposed
        /// afterwards and must not be reused. If Execute throws after its retries, the exception
        /// propagates and spp is not disposed.
        /// </summary>
        public override Dictionary<string, object> SubProcedure(IProdureParameter<MySqlCommand> spp, DataSet ds = null, int againCount = -1)
        {
            if (spp == null || spp.command == null)
            {
                throw new Exception("param spp null");
            }
            this.Execute(spp.command, spp.dbName, ds, againCount);
            Dictionary<string, object> returnParam = new Dictionary<string, object>();
            MySqlParameterCollection mpc = spp.command.Parameters;
            for (int i = 0, c = mpc.Count; i < c; ++i)
            {
                returnParam.Add(mpc[i].ParameterName, mpc[i].Value);
            }
            spp.Dispose();
            return returnParam;
        }

        /// <summary>
        /// Returns the affected row count from ExecuteNonQuery when ds is null. When ds is given,
        /// the rows go into ds and the result is 0, since Execute sets the count only on the
        /// non-query path.
        /// </summary>
        public override int ExecuteSql(string dbbase, string sql, IEnumerable<MySqlParameter> mysqlparams = null
            , DataSet ds = null, int againCount = -1)
        {
            MySqlConnection conn = GetConnection(dbbase);
            MySqlCommand cmd = new MySqlCommand(sql, conn);
            cmd.CommandType = CommandType.Text;
            if (mysqlparams != null)
            {
                foreach (MySqlParameter para in mysqlparams)
                {
                    cmd.Parameters.Add(para);
                }
            }
            return Execute(cmd, dbbase, ds, againCount);
        }
        /// <summary>
        /// Builds the same command as ExecuteSql without running it; the connection stays lent out
        /// until the command is passed to Execute, which hands it back to the pool.
        /// </summary>
        public MySqlCommand GetCommandBySql(string dbbase, string sql, IEnumerable<MySqlParameter> mysqlparams = null)
        {
            MySqlConnection conn = GetConnection(dbbase);
            MySqlCommand cmd = new MySqlCommand(sql, conn);
            cmd.CommandType = CommandType.Text;
            if (mysqlparams != null)
            {
                foreach (MySqlParameter para in mysqlparams)
                {
                    cmd.Parameters.Add(para);
                }
            }
            return cmd;
        }

        public override DataTable Select(string dbbase, string table, string[] column = null, string where = null
            , int count = 0, int againCount = -1, IEnumerable<MySqlParameter> sqlparams = null)
        {
            StringBuilder sql = new StringBuilder();
            sql.Append("select ");
            if (column == null || column.Length == 0)
            {
                sql.Append("*");
            }
            else
            {
                for (int i = 0; i < column.Length; ++i)
                {
                    sql.Append(column[i]);
                    if (i < column.Length - 1)
                    {
                        sql.Append(",");
                    }
                }
            }
            sql.Append(" from ");
            sql.Append(table);
            if (!string.IsNullOrEmpty(where))
            {
                sql.Append(" where ");
                sql.Append(where);
            }
            if (count > 0)
            {
                sql.AppendFormat(" limit {0}", count);
            }

            DataSet ds = new DataSet();
            Console.WriteLine("sql:"+sql.ToString());
            ExecuteSql(dbbase, sql.ToString(), sqlparams, ds, againCount);
            // Returns null rather than an empty table when the query produced no result table;
            // only the first table is returned.
            if (ds.Tables == null || ds.Tables.Count == 0)
            {
                return null;
            }
            return ds.Tables[0];
        }

        /// <summary>
        /// Tries the command up to againCount + 1 times, using errorTryAgainCount when againCount
        /// is negative. After failed attempt n (counting from 0) it waits errorAgainTime +
        /// errorAgainTimeInc * n milliseconds. Example: with againCount 2, errorAgainTime 100 and
        /// errorAgainTimeInc 50, failures at attempts 0 and 1 wait 100 and 150 ms, and a failure at
        /// attempt 2 rethrows. The connection is returned to the pool in every case, so the caller
        /// must not use cmd.Connection afterwards.
        /// </summary>
        public override int Execute(MySqlCommand cmd, string dbname, DataSet ds = null, int againCount = -1)
        {
            int num = 0;
            int againedCount = 0;
            if (againCount < 0)
            {
                againCount = this.errorTryAgainCount;
            }
            try
            {
                while (againedCount <= againCount)
                {
                    try
                    {
                        // A failed attempt closes the connection, so each retry reopens it here; a
                        // reused pooled connection may already be open.
                        if (cmd.Connection.State == ConnectionState.Closed)
                        {
                            cmd.Connection.Open();
                        }
                        // Needed on every attempt, because a pooled connection may still point at
                        // another database.
                        cmd.Connection.ChangeDatabase(dbname);
                        if (ds == null)
                        {
                            num = cmd.ExecuteNonQuery();
                        }
                        else
                        {
                            // With a DataSet, the command is run as a select and its result tables
                            // are added to ds; the returned count stays 0.
                            MySqlDataAdapter msda = new MySqlDataAdapter();
                            msda.SelectCommand = cmd;
                            msda.Fill(ds);
                            msda.Dispose();
                        }
                        // Success leaves the loop before the retry delay.
                        break;
                    }
                    catch (Exception e)
                    {
                        cmd.Connection.Close();
                        // The last allowed attempt rethrows; earlier ones are logged and retried.
                        if (againedCount >= againCount)
                        {
                            throw e;
                        }
                        else
                        {
                            Debug.Debug.Error("数据库执行错误重试次数:" + againedCount + ",错误类型:" + e.Message);
                        }
                    }
                    int time = this.errorAgainTime + this.errorAgainTimeInc * againedCount;
                    ++againedCount;
                    Thread.Sleep(time);
                }
            }
            finally
            {
                // Runs on success and on the final rethrow alike.
                _ConnPool.PutInto(cmd.Connection);
            }
            return num;
        }

        /// <summary>
        /// Opens a pooled connection, selects dbbase and starts a transaction on it. Failures are
        /// not thrown but stored in the returned object, so later TransactionAddSql calls skip and
        /// SubTransaction rolls back and reports false. The connection is held until
        /// SubTransaction.
        /// </summary>
        public override IProdureParameter<MySqlCommand> BeginTransaction(string dbbase)
        {
            MySqlCommand cmd = new MySqlCommand();
            MySqlProdureParameter returnParam = new MySqlProdureParameter(cmd, dbbase);
            try
            {
                cmd.Connection = GetConnection(dbbase);
                if (cmd.Connection.State == ConnectionState.Closed)
                {
                    cmd.Connection.Open();
                }
                cmd.Connection.ChangeDatabase(dbbase);
                cmd.Transaction = cmd.Connection.BeginTransaction();
            }
            catch (Exception e)
            {
                returnParam.exception = e;
            }
            return returnParam;
        }

        public override void TransactionAddSql(IProdureParameter<MySqlCommand> spp, string sql, List<ISqlAloneParameter<MySqlDbType>> sqlparams = null)
        {
            // Once any step has failed, further statements are skipped, so nothing runs after the
            // error.
            if (spp.isException)
            {
                return;
            }

            try
            {
                MySqlCommand cmd = spp.command;
                cmd.CommandText = sql;
                // One command is reused for the whole transaction, so the parameters are cleared
                // and each statement sees only its own.
                cmd.Parameters.Clear();
                if (sqlparams != null)
                {
                    for (int i = 0, c = sqlparams.Count; i < c; ++i)
                    {
                        ISqlAloneParameter<MySqlDbType> sap = sqlparams[i];
                        // Each parameter is added with its declared type and size, then its value
                        // is set by name.
                        cmd.Parameters.Add(sap.paramname, sap.type, sap.valueLength);
                        cmd.Parameters[sap.paramname].Value = sap.paramvalue;
                    }
                }
                // Runs at once inside the open transaction; the work becomes permanent only when
                // SubTransaction commits. A failure is recorded in spp, not thrown.
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                spp.exception = e;
            }
        }

        /// <summary>
        /// Commits when no step failed; otherwise the stored exception is thrown into the catch,
        /// which records it and rolls back. Returns true only when the commit succeeded. In both
        /// cases the connection goes back to the pool and spp is disposed.
        /// </summary>
        public override bool SubTransaction(IProdureParameter<MySqlCommand> spp)
        {
            try
            {
                if (spp.isException) throw spp.exception;
                spp.command.Transaction.Commit();
            }
            catch (Exception e)
            {
                spp.exception = e;
                // Transaction is null when BeginTransaction failed before starting one, hence the
                // null check.
                spp.command.Transaction?.Rollback();
            }
            finally
            {
                _ConnPool.PutInto(spp.command.Connection);
                spp.Dispose();
            }
            return spp.exception == null;
        }

        /// <summary>
        /// Reads routine names and types for schema dbbase from information_schema.routines, or
        /// only the named routine when method is given. It prints the result's column names, then
        /// writes one .sql file per routine.
        /// </summary>
        public void SaveMethod(string dbbase, string path, string method = null)
        {
            DataTable dt;
            if (method == null)
            {
                dt = Select("information_schema", "routines", new string[] { "routine_name", "routine_type" },
                    "routine_schema=@schema",
                    sqlparams: new MySqlParameter[] { new MySqlParameter("@schema", dbbase) });
            }
            else
            {
                dt = Select("information_schema", "routines", new string[] { "routine_name", "routine_type" },
                    "routine_schema=@schema and routine_name=@method",
                    sqlparams: new MySqlParameter[] { new MySqlParameter("@schema", dbbase), new MySqlParameter("@method", method) });
            }

            foreach (var c in dt.Columns)
            {
                 Console.WriteLine(((DataColumn)c).ColumnName);
            }
            int count = dt.Rows.Count;
            for (int i = 0; i < count; ++i)
            {
                SaveMethod(dbbase, path, dt.Rows[i]["routine_name"] as string, dt.Rows[i]["routine_type"] as string);
            }
        }
        /// <summary>
        /// Writes path/methodName.sql holding a drop-if-exists statement, a commit and the create
        /// statement returned by show create, creating path if it is missing. Nothing is written
        /// when that query returns no row. The create text is read from the column named "Create "
        /// followed by methodType.
        /// </summary>
        private void SaveMethod(string dbbase, string path, string methodName, string methodType)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            string sql = string.Format("show create {0} {1};", methodType, methodName);
            DataSet ds = new DataSet();
            ExecuteSql(dbbase, sql, null, ds, -1);
            if (ds.Tables == null || ds.Tables.Count == 0 || ds.Tables[0].Rows == null || ds.Tables[0].Rows.Count == 0)
            {
                return;
            }
            path = string.Format("{0}/{1}.sql", path, methodName);
            string pr = string.Format("Drop {0} if exists {1};{2}", methodType, methodName, Environment.NewLine);
            pr += "Commit;" + Environment.NewLine;
            pr += ds.Tables[0].Rows[0][string.Format("Create {0}", methodType)] as string;
            File.WriteAllText(path, pr, Encoding.UTF8);
        }

        /// <summary>
        /// Runs a .sql file as one command, or walks a folder: its subfolders first, recursively,
        /// then its own files. A failing file is printed and skipped, so the remaining files still
        /// run. A path that is neither a file nor a folder does nothing.
        /// </summary>
        public void Execute(string dbbase, string path)
        {
            if (File.Exists(path))
            {
                try
                {
                    string sql = File.ReadAllText(path);
                    ExecuteSql(dbbase, sql, null, null, -1);
                }
                catch (Exception e)
                {
                    Console.WriteLine("运行出错:" + path + Environment.NewLine + e.ToString());
                }
            }
            else if (Directory.Exists(path))
            {
                DirectoryInfo dir = new DirectoryInfo(path);
                string[] dirs = Directory.GetDirectories(path);
                foreach (string dname in dirs)
                {
                    Console.WriteLine(dname);
                    Execute(dbbase, dname);
                }
                var fileList = dir.GetFiles();
                foreach (var info in fileList)
                {
                    Execute(dbbase, info.FullName);
                }
            }
        }
    }
}

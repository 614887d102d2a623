/*
 * Provides SQL Server access built on SqlEx, around a private pool of SqlConnection objects.
 * GetConnection keeps asking the pool until it gets a connection. Execute opens that connection,
 * switches it to the requested database, and runs the command with retries. Its finally block
 * always hands the connection back through PutInto. Stored procedures go BeginProcedure, then
 * AddParam, then SubProcedure. Transactions go BeginTransaction, then TransactionAddSql as often
 * as needed, then SubTransaction; they share one command, and the first error is stored on it
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using JalvaDor.Model;

namespace JalvaDor.DB
{
    /// <summary>
    /// 作用：数据库访问处理:SQL Server
    /// </summary>  
    public class SQLServer : SqlEx<SqlConnection, SqlCommand, SqlDbType, SqlParameter>
    {
        /// <summary>
        /// Idle connections wait in _conns for reuse. _surviveCount counts connections the pool has
        /// created and not yet disposed. A positive surviveCountSize caps that count, and a
        /// positive cacheCount caps how many idle connections are kept; zero means no cap.
        /// </summary>
        private class ConnectionPool : IConnectionPool<SqlConnection>
        {
            private readonly string _connstr;
            private readonly int _capsize;
            private readonly int _surviveCountSize;
            /// <summary>
            /// Kept as a long so every read and update can go through Interlocked.
            /// </summary>
            private long _surviveCount;

            string IConnectionPool<SqlConnection>.connecStr { get { return _connstr; } }
            int IPool<SqlConnection>.capSize { get { return _capsize; } }
            int IPool<SqlConnection>.surviveCountSize { get { return _surviveCountSize; } }
            int IPool<SqlConnection>.capCount { get { return _conns.Count; } }
            int IPool<SqlConnection>.surviveCount { get { return (int)Interlocked.Read(ref _surviveCount); } }
            ConcurrentQueue<SqlConnection> IConnectionPool<SqlConnection>.conns
            {
                get
                {
                    return _conns;
                }
            }

            private readonly ConcurrentQueue<SqlConnection> _conns = new ConcurrentQueue<SqlConnection>();

            public ConnectionPool(SqlConfig config)
            {
                _capsize = config.cacheCount;
                _surviveCountSize = config.surviveCountSize;
                // The string ends at "Initial Catalog=", so TakeOut appends the database name when
                // it builds a new connection.
                _connstr = string.Format("Data Source={0},{1};User ID={2};Password={3};Pooling=true;Initial Catalog=",
                    config.host, config.port, config.username, config.pwd);
            }

            public SqlConnection TakeOut(params object[] dbbase)
            {
                // The first argument must be a database name string; otherwise the result is null,
                // the same value that signals the pool is exhausted.
                if (dbbase.Length == 0)
                {
                    return null;
                }
                string cdbbase = dbbase[0] as string;
                if (cdbbase == null)
                {
                    return null;
                }

                SqlConnection conn;
                // A reused connection may still point at another database; Execute and
                // BeginTransaction call ChangeDatabase before using it.
                if (_conns.TryDequeue(out conn) && conn != null)
                {
                    return conn;
                }
                Debug.Debug.Info("创建一链接!" + _conns.Count);
                // The count is raised before the check, so two callers cannot both pass the last
                // free slot. For example, with a limit of 2 and 2 live connections, the count
                // becomes 3, exceeds 2, is set back to 2, and null is returned.
                if (Interlocked.Increment(ref _surviveCount) > _surviveCountSize && _surviveCountSize > 0)
                {
                    Interlocked.Decrement(ref _surviveCount);
                    return null;
                }
                // The new connection is returned unopened; Execute and BeginTransaction open it
                // when they find it closed.
                return new SqlConnection(_connstr + cdbbase);
            }

            public void PutInto(SqlConnection conn)
            {
                // The return runs on a task, so the caller does not wait for it. When the idle
                // queue is full, the connection is disposed and the live count drops, which frees
                // a slot for TakeOut.
                Task.Factory.StartNew(() =>
                {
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

        public override IConnectionPool<SqlConnection> connPool
        {
            get { return _ConnPool; }
        }
        /// <summary>
        /// The pool is built before the retry settings are checked, so a negative setting still
        /// throws after the pool exists.
        /// </summary>
        public SQLServer(SqlConfig config)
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
        /// Blocks the caller, retrying every 2 ms and logging a warning on each attempt, until a
        /// connection is queued or a live slot frees up.
        /// </summary>
        public override SqlConnection GetConnection(string dbbase)
        {
            while (true)
            {
                SqlConnection conn = _ConnPool.TakeOut(dbbase);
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

        public override IProdureParameter<SqlCommand> BeginProcedure(string dbbase, string procedure)
        {
            if (this._ConnPool == null)
            {
                throw new Exception("you dont hava init");
            }
            // The connection is not opened here; Execute opens it when SubProcedure runs.
            SqlCommand cmd = new SqlCommand(procedure, GetConnection(dbbase));
            SqlProdureParameter spp = new SqlProdureParameter(cmd, dbbase);
            cmd.CommandType = CommandType.StoredProcedure;
            return spp;
        }
        public override void AddParam(IProdureParameter<SqlCommand> spp, string paramName, object value, SqlDbType type,
            ParameterDirection pd = ParameterDirection.Input)
        {
            if (spp == null || spp.command == null)
            {
                throw new Exception("param spp null");
            }
            // A null value is stored as DBNull.Value, because ADO.NET sends DBNull, not null, as
            // SQL NULL.
            SqlParameter mp = spp.command.Parameters.Add(paramName, type);
            mp.Direction = pd;
            if (value == null)
            {
                mp.Value = DBNull.Value;
            }
            else
            {
                mp.Value = value;
            }
        }

        public override Dictionary<string, object> SubProcedure(IProdureParameter<SqlCommand> spp, DataSet ds = null, int againCount = -1)
        {
            if (spp == null || spp.command == null)
            {
                throw new Exception("param spp null");
            }
            // Execute returns the connection to the pool, but the parameter values stay on the
            // command, so output values can still be read afterwards.
            this.Execute(spp.command, spp.dbName, ds, againCount);
            Dictionary<string, object> returnParam = new Dictionary<string, object>();
            SqlParameterCollection mpc = spp.command.Parameters;
            for (int i = 0, c = mpc.Count; i < c; ++i)
            {
                returnParam.Add(mpc[i].ParameterName, mpc[i].Value);
            }
            spp.Dispose();
            return returnParam;
        }

        /// <summary>
        /// Without a DataSet this returns the row count from ExecuteNonQuery. With one, the DataSet
        /// is filled and the result stays 0.
        /// </summary>
        public override int ExecuteSql(string dbbase, string sql, IEnumerable<SqlParameter> sqlparams = null
            , DataSet ds = null, int againCount = -1)
        {
            SqlConnection conn = GetConnection(dbbase);
            SqlCommand cmd = new SqlCommand(sql, conn);
            cmd.CommandType = CommandType.Text;
            if (sqlparams != null)
            {
                foreach (SqlParameter para in sqlparams)
                {
                    cmd.Parameters.Add(para);
                }
            }
            return Execute(cmd, dbbase, ds, againCount);
        }

        public override DataTable Select(string dbbase, string table, string[] column = null, string where = null
            , int count = 0, int againCount = -1, IEnumerable<SqlParameter> sqlparams = null)
        {
            StringBuilder sql = new StringBuilder();
            sql.Append("select ");
            if (count > 0)
            {
                sql.AppendFormat("top {0} ", count);
            }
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

            DataSet ds = new DataSet();
            ExecuteSql(dbbase, sql.ToString(), sqlparams, ds, againCount);
            // Null means the query produced no result table; otherwise only the first table is
            // returned.
            if (ds.Tables == null || ds.Tables.Count == 0)
            {
                return null;
            }
            return ds.Tables[0];
        }

        /// <summary>
        /// There are up to againCount + 1 attempts, and a negative againCount means the configured
        /// errorTryAgainCount. The wait after a failed attempt n (from 0) is errorAgainTime +
        /// errorAgainTimeInc * n. For example, with 100, 50 and 2 retries it waits 100 ms, then 150
        /// ms, and the third failure is rethrown.
        /// </summary>
        public override int Execute(SqlCommand cmd, string dbname, DataSet ds = null, int againCount = -1)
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
                        // New connections, and ones closed after a failed attempt, are opened
                        // here; a reused connection may already be open.
                        if (cmd.Connection.State == ConnectionState.Closed)
                        {
                            cmd.Connection.Open();
                        }
                        // Needed on every attempt, because a pooled connection may have last
                        // served a different database.
                        cmd.Connection.ChangeDatabase(dbname);
                        if (ds == null)
                        {
                            num = cmd.ExecuteNonQuery();
                        }
                        else
                        {
                            SqlDataAdapter msda = new SqlDataAdapter(cmd);
                            msda.Fill(ds);
                            msda.Dispose();
                        }
                        break;
                    }
                    catch (Exception e)
                    {
                        // Closing after a failure makes the next attempt reopen the connection.
                        cmd.Connection.Close();
                        if (againedCount >= againCount)
                        {
                            throw;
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
                // Runs even when the last failure is rethrown, so a failing command still gives
                // its connection back to the pool.
                _ConnPool.PutInto(cmd.Connection);
            }
            return num;
        }

        /// <summary>
        /// Failures while connecting or starting the transaction are stored in exception, not
        /// thrown. The connection stays held until SubTransaction returns it.
        /// </summary>
        public override IProdureParameter<SqlCommand> BeginTransaction(string dbbase)
        {
            SqlCommand cmd = new SqlCommand();
            SqlProdureParameter returnParam = new SqlProdureParameter(cmd, dbbase);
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

        public override void TransactionAddSql(IProdureParameter<SqlCommand> spp, string sql, List<ISqlAloneParameter<SqlDbType>> sqlparams = null)
        {
            // After the first recorded error, later statements are skipped, so exception keeps
            // only that first error.
            if (spp.isException)
            {
                return;
            }

            try
            {
                SqlCommand cmd = spp.command;
                cmd.CommandText = sql;
                // The same command serves every statement, so the previous statement's parameters
                // must be cleared.
                cmd.Parameters.Clear();
                if (sqlparams != null)
                {
                    for (int i = 0, c = sqlparams.Count; i < c; ++i)
                    {
                        ISqlAloneParameter<SqlDbType> sap = sqlparams[i];
                        cmd.Parameters.Add(sap.paramname, sap.type, sap.valueLength);
                        cmd.Parameters[sap.paramname].Value = sap.paramvalue;
                    }
                }
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                spp.exception = e;
            }
        }

        /// <summary>
        /// Commits, or rolls back if an error was recorded or the commit fails. Transaction?.
        /// covers a BeginTransaction that failed before creating a transaction. The result is true
        /// only when no exception is recorded.
        /// </summary>
        public override bool SubTransaction(IProdureParameter<SqlCommand> spp)
        {
            try
            {
                if (spp.isException) throw spp.exception;
                spp.command.Transaction.Commit();
            }
            catch (Exception e)
            {
                spp.exception = e;
                spp.command.Transaction?.Rollback();
            }
            finally
            {
                // The connection goes back to the pool whether the transaction committed or rolled
                // back.
                _ConnPool.PutInto(spp.command.Connection);
                spp.Dispose();
            }
            return spp.exception == null;
        }
    }
}

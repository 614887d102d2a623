/*
 * Runs SQLite commands through a private connection pool whose connection string names the
 * database file. Queries go through GetConnection, which spins until the pool yields a connection,
 * and then through Execute, which opens it, retries on failure and returns it to the pool in its
 * finally block. Transactions follow BeginTransaction, TransactionAddSql, then SubTransaction. The
 * stored procedure methods only throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using JalvaDor.Model;
using System.Data.SQLite;

namespace JalvaDor.DB
{
    /// <summary>
    /// 作用：数据库访问处理:SQLite
    /// </summary>  
    public class SQLite : SqlEx<SQLiteConnection, SQLiteCommand, DbType, SQLiteParameter>
     {
         private class ConnectionPool : IConnectionPool<SQLiteConnection>
         {
             private readonly string _connstr;
             private readonly int _capsize;
             private readonly int _surviveCountSize;
             private long _surviveCount;

             string IConnectionPool<SQLiteConnection>.connecStr { get { return _connstr; } }
             int IPool<SQLiteConnection>.capSize { get { return _capsize; } }
             int IPool<SQLiteConnection>.surviveCountSize { get { return _surviveCountSize; } }
             int IPool<SQLiteConnection>.capCount { get { return _conns.Count; } }
             int IPool<SQLiteConnection>.surviveCount { get { return (int)Interlocked.Read(ref _surviveCount); } }
             ConcurrentQueue<SQLiteConnection> IConnectionPool<SQLiteConnection>.conns
             {
                 get
                 {
                     return _conns;
                 }
             }

             private readonly ConcurrentQueue<SQLiteConnection> _conns = new ConcurrentQueue<SQLiteConnection>();

             public ConnectionPool(SqlConfig config)
             {
                 _capsize = config.cacheCount;
                 _surviveCountSize = config.surviveCountSize;
                 // Builds a template such as "Data Source={0};Version=3" when verison is "3": the
                 // first format inserts a literal "{0}", which TakeOut later fills with the
                 // database file name.
                 _connstr = string.Format("Data Source={0};Version={1}", "{0}", config.verison);
             }

             public SQLiteConnection TakeOut(params object[] dbbase)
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

                 // Example: with the template above and dbbase "a.db", the string becomes "Data
                 // Source=a.db;Version=3".
                 string connstr = string.Format(_connstr, cdbbase);
                 SQLiteConnection conn;
                 if (_conns.TryDequeue(out conn))
                 {
                     // A reused connection made for another file is closed and pointed at the
                     // requested one; Execute reopens it, because its state is then Closed.
                     if (conn.ConnectionString != connstr)
                     {
                         conn.Close();
                         conn.ConnectionString = connstr;
                     }
                     return conn;
                 }
                 // Raises the count first and lowers it again when it passes a non-zero
                 // surviveCountSize, returning null so GetConnection waits.
                 if (Interlocked.Increment(ref _surviveCount) > _surviveCountSize && _surviveCountSize > 0)
                 {
                     Interlocked.Decrement(ref _surviveCount);
                     return null;
                 }
                 Console.WriteLine("创建一链接!" + _conns.Count);
                 return new SQLiteConnection(connstr);
             }

             public void PutInto(SQLiteConnection conn)
             {
                 // Enqueued on a task, so the connection may reach the queue after this method
                 // returns. When the queue already holds cacheCount connections (0 means no
                 // limit), the connection is disposed instead and its slot freed.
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

         public override IConnectionPool<SQLiteConnection> connPool
         {
             get { return _ConnPool; }
         }
         /// <summary>
         /// Only the pool is configured; the inherited retry settings are left at zero, so Execute
         /// with a negative againCount makes a single attempt.
         /// </summary>
         public SQLite(SqlConfig config)
         {
             _ConnPool = new ConnectionPool(config);
         }

         /// <summary>
         /// Polls every 2 ms until the pool yields a connection. dbbase must not be null, since
         /// TakeOut returns null for it.
         /// </summary>
         public override SQLiteConnection GetConnection(string dbbase)
         {
             while (true)
             {
                 SQLiteConnection conn = _ConnPool.TakeOut(dbbase);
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
         /// Returns the affected row count when ds is null; otherwise it fills ds and returns 0.
         /// </summary>
         public override int ExecuteSql(string dbbase, string sql, IEnumerable<SQLiteParameter> sqliteparams = null, DataSet ds = null, int againCount = -1)
         {
             SQLiteConnection conn = GetConnection(dbbase);
             SQLiteCommand cmd = new SQLiteCommand(sql, conn);
             cmd.CommandType = CommandType.Text;
             if (sqliteparams != null)
             {
                 foreach (var para in sqliteparams)
                 {
                     cmd.Parameters.Add(para);
                 }
             }
             return Execute(cmd, dbbase, ds, againCount);
         }

         /// <summary>
         /// Builds the same verbatim select as the MySQL class: for example, table "t", count 10
         /// and no columns give "select * from t limit 10". Returns the first result table, or null
         /// when there is none.
         /// </summary>
         public override DataTable Select(string dbbase, string table, string[] column = null, string where = null, int count = 0, int againCount = -1, IEnumerable<SQLiteParameter> sqlparams = null)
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
             Console.WriteLine("sql:" + sql.ToString());
             ExecuteSql(dbbase, sql.ToString(), sqlparams, ds, againCount);
             if (ds.Tables == null || ds.Tables.Count == 0)
             {
                 return null;
             }
             return ds.Tables[0];
         }

         /// <summary>
         /// Tries up to againCount + 1 times, waiting errorAgainTime + errorAgainTimeInc * n ms
         /// after failed attempt n, and rethrows on the last attempt. dbname is not used, because
         /// the connection string already chooses the database file. The connection is returned to
         /// the pool whether the command succeeds or throws.
         /// </summary>
         public override int Execute(SQLiteCommand cmd, string dbname, DataSet ds = null, int againCount = -1)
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
                         // Failed attempts close the connection, so each retry reopens it here.
                         if (cmd.Connection.State == ConnectionState.Closed)
                         {
                             cmd.Connection.Open();
                         }
                         if (ds == null)
                         {
                             num = cmd.ExecuteNonQuery();
                         }
                         else
                         {
                             // Fills ds with the result tables; num stays 0 on this path.
                             SQLiteDataAdapter msda = new SQLiteDataAdapter(cmd);
                             msda.Fill(ds);
                             msda.Dispose();
                         }
                         break;
                     }
                     catch (Exception e)
                     {
                         cmd.Connection.Close();
                         if (againedCount >= againCount)
                         {
                             throw e;
                         }
                         else
                         {
                             Debug.Debug.Warning("数据库执行错误重试次数:" + againedCount + ",错误类型:" + e.Message);
                         }
                     }
                     int time = this.errorAgainTime + this.errorAgainTimeInc * againedCount;
                     ++againedCount;
                     Thread.Sleep(time);
                 }
             }
             finally
             {
                 _ConnPool.PutInto(cmd.Connection);
             }
             return num;
         }

         /// <summary>
         /// Opens a pooled connection for the file dbbase and starts a transaction on it; errors
         /// are stored in the returned object instead of being thrown.
         /// </summary>
         public override IProdureParameter<SQLiteCommand> BeginTransaction(string dbbase)
         {
             SQLiteCommand cmd = new SQLiteCommand();
             IProdureParameter<SQLiteCommand> returnParam = new SqliteProdureParameter(cmd, dbbase);
             try
             {
                 cmd.Connection = GetConnection(dbbase);
                 if (cmd.Connection.State == ConnectionState.Closed)
                 {
                     cmd.Connection.Open();
                 }
                 cmd.Transaction = cmd.Connection.BeginTransaction();
             }
             catch (Exception e)
             {
                 returnParam.exception = e;
             }
             return returnParam;
         }

         public override void TransactionAddSql(IProdureParameter<SQLiteCommand> spp, string sql, List<ISqlAloneParameter<DbType>> sqlparams = null)
         {
             // Skips all statements once an earlier step has failed.
             if (spp.isException)
             {
                 return;
             }

             try
             {
                 SQLiteCommand cmd = spp.command;
                 cmd.CommandText = sql;
                 // The one command is reused for every statement, so old parameters are cleared
                 // first.
                 cmd.Parameters.Clear();
                 if (sqlparams != null)
                 {
                     for (int i = 0, c = sqlparams.Count; i < c; ++i)
                     {
                         ISqlAloneParameter<DbType> sap = sqlparams[i];
                         cmd.Parameters.Add(sap.paramname, sap.type, sap.valueLength);
                         cmd.Parameters[sap.paramname].Value = sap.paramvalue;
                     }
                 }
                 // Runs at once within the transaction and becomes permanent only on commit; a
                 // failure is stored in spp.
                 cmd.ExecuteNonQuery();
             }
             catch (Exception e)
             {
                 spp.exception = e;
             }
         }

         /// <summary>
         /// Commits when no error was stored, otherwise rolls back, and returns true only after a
         /// successful commit. The connection is then handed back to the pool and spp is disposed.
         /// </summary>
         public override bool SubTransaction(IProdureParameter<SQLiteCommand> spp)
         {
             try
             {
                 if (spp.isException) throw spp.exception;
                 spp.command.Transaction.Commit();
             }
             catch (Exception e)
             {
                 spp.exception = e;
                 // Transaction is null if BeginTransaction failed before starting one.
                 spp.command.Transaction?.Rollback();
             }
             _ConnPool.PutInto(spp.command.Connection);
             spp.Dispose();
             return spp.exception == null;
         }

         /// <summary>
         /// Procedures are not available for SQLite; this method and the next two only throw.
         /// </summary>
         public override IProdureParameter<SQLiteCommand> BeginProcedure(string dbbase, string procedure)
         {
             throw new NotSupportedException("SQLite 不支持存储过程");
         }

         public override void AddParam(IProdureParameter<SQLiteCommand> spp, string paramName, object value, DbType type, ParameterDirection pd = ParameterDirection.Input)
         {
             throw new NotSupportedException("SQLite 不支持存储过程");
         }

         public override Dictionary<string, object> SubProcedure(IProdureParameter<SQLiteCommand> spp, DataSet ds = null, int againCount = -1)
         {
             throw new NotSupportedException("SQLite 不支持存储过程");
         }
    }
}

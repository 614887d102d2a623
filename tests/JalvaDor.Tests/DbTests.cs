/*
 * Runs the database wrappers against real backends. MySQL settings come from JALVADOR_DB_*
 * environment variables with local fallbacks, SQLite uses throwaway files in the temp directory,
 * and SQL Server is pointed at a port with no server so that command building and retry logging
 * can be tested offline. Each MySQL test creates its own uniquely suffixed table or procedure and
 * drops it in finally, so the tests can share one schema. The checks cover parameterised execution
 * and selects, stored procedures with output parameters, transactions that commit or roll back,
 * and the connection pool's limits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using JalvaDor.DB;
using MySql.Data.MySqlClient;
using Xunit;

namespace JalvaDor.Tests
{
    public class MySqlTests
    {
        /// <summary>
        /// Reads JALVADOR_DB_&lt;name&gt; and uses the fallback when the variable is unset.
        /// </summary>
        static string Env(string name, string fallback) { return Environment.GetEnvironmentVariable("JALVADOR_DB_" + name) ?? fallback; }

        static readonly string db = Env("NAME", "jalvador_test");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own 8-character suffix
        /// for object names.
        /// </summary>
        readonly string id = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// errorTryAgainCount 0 makes a failing statement throw at once instead of retrying, which
        /// the missing-table check depends on; surviveCountSize is passed through for the pool
        /// test.
        /// </summary>
        static SqlConfig Config(int surviveCountSize = 0)
        {
            return new SqlConfig
            {
                host = Env("HOST", "127.0.0.1"),
                port = int.Parse(Env("PORT", "3306")),
                username = Env("USER", "jalvador"),
                pwd = Env("PWD", "jalvador"),
                errorTryAgainCount = 0,
                surviveCountSize = surviveCountSize
            };
        }

        [Fact]
        public void ExecuteSqlAndSelect()
        {
            var mysql = new MySQL(Config());
            string t = "players_" + id;
            mysql.ExecuteSql(db, "create table " + t + " (id int primary key, name varchar(32), score int)");
            try
            {
                for (int i = 1; i <= 3; i++)
                {
                    // ExecuteSql returns the affected row count, which is 1 for each insert.
                    Assert.Equal(1, mysql.ExecuteSql(db, "insert into " + t + " values (@id, @name, @score)", new[]
                    {
                        new MySqlParameter("@id", i), new MySqlParameter("@name", "p" + i), new MySqlParameter("@score", i * 10)
                    }));
                }
                // Only the rows with scores 20 and 30 match.
                DataTable all = mysql.Select(db, t, where: "score >= @min", sqlparams: new[] { new MySqlParameter("@min", 20) });
                Assert.Equal(new[] { "p2", "p3" }, all.Rows.Cast<DataRow>().Select(r => (string)r["name"]).OrderBy(n => n));
                // Selects two columns and passes 1 positionally after the where clause; the
                // single-row result shows that this argument caps the row count.
                DataTable one = mysql.Select(db, t, new[] { "name", "score" }, "score >= @min", 1, sqlparams: new[] { new MySqlParameter("@min", 20) });
                Assert.Single(one.Rows);
                Assert.Equal(2, one.Columns.Count);
                Assert.Empty(mysql.Select(db, t, where: "id = @id", sqlparams: new[] { new MySqlParameter("@id", 9) }).Rows);

                // GetCommandBySql only builds the command; Execute runs it against db and returns
                // the affected count, raising the score from 10 to 11.
                var cmd = mysql.GetCommandBySql(db, "update " + t + " set score = score + 1 where id = @id", new[] { new MySqlParameter("@id", 1) });
                Assert.Equal(1, mysql.Execute(cmd, db));
                Assert.Equal(11, mysql.Select(db, t, where: "id = 1").Rows[0]["score"]);
                // With no retries, the server error surfaces directly as a MySqlException.
                Assert.ThrowsAny<MySqlException>(() => mysql.ExecuteSql(db, "select * from missing_" + id));
            }
            finally
            {
                mysql.ExecuteSql(db, "drop table " + t);
            }
        }

        [Fact]
        public void ProcedureWithOutputAndSaveMethod()
        {
            var mysql = new MySQL(Config());
            string p = "double_" + id;
            // The procedure both sets an out parameter (a * 2) and returns a result set (a + 1),
            // so both ways of returning data are checked.
            mysql.ExecuteSql(db, "create procedure " + p + "(in a int, out b int) begin set b = a * 2; select a + 1 as next; end");
            string dir = Path.Combine(Path.GetTempPath(), "jalvador-routines-" + id);
            try
            {
                var spp = mysql.BeginProcedure(db, p);
                Assert.Equal(CommandType.StoredProcedure, spp.command.CommandType);
                mysql.AddParam(spp, "@a", 21, MySqlDbType.Int32);
                // The output parameter is added with a null value and read back by name from the
                // dictionary that SubProcedure returns.
                mysql.AddParam(spp, "@b", null, MySqlDbType.Int32, ParameterDirection.Output);
                var ds = new DataSet();
                // 21 × 2 = 42 arrives in outs, and 21 + 1 = 22 arrives in the first table of ds.
                var outs = mysql.SubProcedure(spp, ds);
                Assert.Equal(42, Convert.ToInt32(outs["@b"]));
                Assert.Equal(22, Convert.ToInt32(ds.Tables[0].Rows[0]["next"]));

                // SaveMethod writes the procedure's definition to <name>.sql in dir; after the
                // procedure is dropped, calling Execute with that directory recreates it.
                mysql.SaveMethod(db, dir, p);
                string file = Path.Combine(dir, p + ".sql");
                Assert.Contains("CREATE", File.ReadAllText(file));
                mysql.ExecuteSql(db, "drop procedure " + p);
                Assert.Empty(Routine(mysql, p).Rows);
                mysql.Execute(db, dir);
                Assert.Single(Routine(mysql, p).Rows);
            }
            finally
            {
                mysql.ExecuteSql(db, "drop procedure if exists " + p);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Looks the routine up in information_schema to tell whether it currently exists.
        /// </summary>
        static DataTable Routine(MySQL mysql, string name)
        {
            return mysql.Select("information_schema", "routines", new[] { "routine_name" }, "routine_schema = @s and routine_name = @n",
                sqlparams: new[] { new MySqlParameter("@s", db), new MySqlParameter("@n", name) });
        }

        [Fact]
        public void TransactionsCommitOrRollBack()
        {
            var mysql = new MySQL(Config());
            string t = "tx_" + id;
            mysql.ExecuteSql(db, "create table " + t + " (id int primary key, name varchar(32))");
            try
            {
                // Builds the parameters for one row; 4 and 32 are the sizes given for the int
                // column and the varchar(32) column.
                List<ISqlAloneParameter<MySqlDbType>> Row(int key, string name)
                {
                    return new List<ISqlAloneParameter<MySqlDbType>>
                    {
                        new MySqlAloneParameter("@id", key, 4, MySqlDbType.Int32), new MySqlAloneParameter("@name", name, 32, MySqlDbType.VarChar)
                    };
                }
                string insert = "insert into " + t + " values (@id, @name)";
                // Each TransactionAddSql runs its statement immediately, and SubTransaction then
                // commits the batch, so both rows are visible afterwards.
                var ok = mysql.BeginTransaction(db);
                mysql.TransactionAddSql(ok, insert, Row(1, "a"));
                mysql.TransactionAddSql(ok, insert, Row(2, "b"));
                Assert.True(mysql.SubTransaction(ok));
                Assert.Equal(2, mysql.Select(db, t).Rows.Count);

                var bad = mysql.BeginTransaction(db);
                mysql.TransactionAddSql(bad, insert, Row(3, "c"));
                mysql.TransactionAddSql(bad, insert, Row(1, "duplicate"));
                // The duplicate key sets isException as soon as its statement is added, before
                // SubTransaction is called.
                Assert.True(bad.isException);
                // Statements are still accepted after the failure, but SubTransaction returns
                // false and rolls back, leaving only ids 1 and 2; row 3, added before the failure,
                // is undone too.
                mysql.TransactionAddSql(bad, insert, Row(4, "skipped"));
                Assert.False(mysql.SubTransaction(bad));
                Assert.Equal(new[] { 1, 2 }, mysql.Select(db, t).Rows.Cast<DataRow>().Select(r => (int)r["id"]).OrderBy(i => i));

                // A database that cannot be opened yields a transaction already marked isException
                // instead of throwing.
                var unopened = mysql.BeginTransaction("missing_" + id);
                Assert.True(unopened.isException);
                Assert.False(mysql.SubTransaction(unopened));
            }
            finally
            {
                mysql.ExecuteSql(db, "drop table " + t);
            }
        }

        [Fact]
        public void PoolKeepsAndBoundsConnections()
        {
            var mysql = new MySQL(Config());
            // The pool defaults to a capacity of 10 connections.
            Assert.Equal(10, mysql.connPool.capSize);
            mysql.ExecuteSql(db, "select 1");
            // The connection goes back to the pool asynchronously, hence the wait for capCount.
            Assert.True(SpinWait.SpinUntil(() => mysql.connPool.capCount == 1, 2000));
            Assert.Equal(1, mysql.connPool.surviveCount);
            // The second statement reuses the pooled connection, so surviveCount stays at 1.
            mysql.ExecuteSql(db, "select 1");
            Thread.Sleep(100);
            Assert.Equal(1, mysql.connPool.surviveCount);

            // surviveCountSize 1 caps the pool at one live connection.
            var bounded = new MySQL(Config(1)).connPool;
            Assert.Equal(1, bounded.surviveCountSize);
            // TakeOut without a database name returns null.
            Assert.Null(bounded.TakeOut());
            var conn = bounded.TakeOut(db);
            Assert.NotNull(conn);
            // The one allowed connection is already out, so a second TakeOut returns null instead
            // of opening another.
            Assert.Null(bounded.TakeOut(db));
            bounded.PutInto(conn);
            Assert.True(SpinWait.SpinUntil(() => bounded.capCount == 1, 2000));
            // The instance given to PutInto is the one that the next TakeOut hands back.
            Assert.Same(conn, bounded.TakeOut(db));
            // A negative retry delay is rejected by the constructor.
            Assert.Throws<ArgumentException>(() => new MySQL(new SqlConfig { errorAgainTime = -1 }));
        }
    }

    public class SQLiteTests
    {
        [Fact]
        public void ExecuteSelectAndTransactions()
        {
            // The file path serves as the database name; other.db does not exist beforehand, and
            // reading it later yields an empty schema.
            string file = Path.Combine(Path.GetTempPath(), "jalvador-" + Guid.NewGuid().ToString("N") + ".db");
            string other = Path.ChangeExtension(file, ".other.db");
            var sqlite = new SQLite(new SqlConfig { verison = "3" });
            try
            {
                sqlite.ExecuteSql(file, "create table items (id integer primary key, name text)");
                Assert.Equal(1, sqlite.ExecuteSql(file, "insert into items values (@id, @name)", new[] { new SQLiteParameter("@id", 1), new SQLiteParameter("@name", "sword") }));
                string insert = "insert into items values (@id, @name)";
                List<ISqlAloneParameter<DbType>> Row(int key, string name)
                {
                    return new List<ISqlAloneParameter<DbType>>
                    {
                        new SqliteAloneParameter("@id", key, 4, DbType.Int32), new SqliteAloneParameter("@name", name, 32, DbType.String)
                    };
                }
                var ok = sqlite.BeginTransaction(file);
                sqlite.TransactionAddSql(ok, insert, Row(2, "shield"));
                sqlite.TransactionAddSql(ok, insert, Row(3, "bow"));
                // Rows 2 and 3 commit; the bad batch then fails on id 1 and rolls back its axe
                // row, leaving 3 rows.
                Assert.True(sqlite.SubTransaction(ok));
                var bad = sqlite.BeginTransaction(file);
                sqlite.TransactionAddSql(bad, insert, Row(4, "axe"));
                sqlite.TransactionAddSql(bad, insert, Row(1, "duplicate"));
                Assert.False(sqlite.SubTransaction(bad));

                Assert.Equal(3, sqlite.Select(file, "items").Rows.Count);
                // id > 1 with a limit of 1 returns the single row shield.
                DataTable two = sqlite.Select(file, "items", new[] { "name" }, "id > @id", 1, sqlparams: new[] { new SQLiteParameter("@id", 1) });
                Assert.Equal("shield", two.Rows.Cast<DataRow>().Single()["name"]);
                // Connections return to the pool in the background, so the test waits for the
                // count.
                Assert.True(SpinWait.SpinUntil(() => sqlite.connPool.capCount > 0, 2000));
                Assert.Empty(sqlite.Select(other, "sqlite_master").Rows);

                // Treating the database file as a directory makes this path impossible to open.
                var unopened = sqlite.BeginTransaction(Path.Combine(file, "missing.db"));
                Assert.True(unopened.isException);
                Assert.False(sqlite.SubTransaction(unopened));

                // The procedure API is unsupported for SQLite; all three calls throw
                // NotSupportedException before using their arguments, including null ones.
                Assert.Throws<NotSupportedException>(() => sqlite.BeginProcedure(file, "p"));
                Assert.Throws<NotSupportedException>(() => sqlite.AddParam(null, "a", 1, DbType.Int32));
                Assert.Throws<NotSupportedException>(() => sqlite.SubProcedure(null));
            }
            finally
            {
                // Pooled SQLite connections can keep the files open, so the pools are cleared
                // before the files are deleted.
                SQLiteConnection.ClearAllPools();
                File.Delete(file);
                File.Delete(other);
            }
        }
    }

    /// <summary>
    /// Shares the process-wide collection because the test changes the global Debug level and
    /// subscribes to its log event.
    /// </summary>
    [Collection("process-wide")]
    public class SQLServerTests
    {
        [Fact]
        public void ProcedureCommandAndRetriesWithoutServer()
        {
            // Nothing listens on the chosen port, and a single retry 10 ms later keeps the failure
            // quick.
            var server = new SQLServer(new SqlConfig { host = "127.0.0.1", port = BasicTests.FreePort(), username = "sa", pwd = "x", errorTryAgainCount = 1, errorAgainTime = 10 });

            // BeginProcedure builds the command and its connection string without connecting, so
            // these checks pass with no server.
            var spp = server.BeginProcedure("gamedb", "add_item");
            Assert.Equal("gamedb", spp.dbName);
            Assert.Equal(CommandType.StoredProcedure, spp.command.CommandType);
            Assert.Equal("add_item", spp.command.CommandText);
            Assert.Contains("Initial Catalog=gamedb", spp.command.Connection.ConnectionString);
            // A null value is stored as DBNull.Value.
            server.AddParam(spp, "@name", null, SqlDbType.NVarChar);
            server.AddParam(spp, "@count", 3, SqlDbType.Int, ParameterDirection.InputOutput);
            Assert.Equal(DBNull.Value, spp.command.Parameters["@name"].Value);
            Assert.Equal(ParameterDirection.InputOutput, spp.command.Parameters["@count"].Direction);

            int retries = 0;
            // Counts only the lines that carry the retry message text, using Interlocked for the
            // increment.
            Action<string, JalvaDor.Debug.DebugLevel> onLog = (s, level) => { if (s.Contains("数据库执行错误重试次数")) Interlocked.Increment(ref retries); };
            JalvaDor.Debug.Debug.logLevel = JalvaDor.Debug.DebugLevel.Error;
            JalvaDor.Debug.Debug.logEvent += onLog;
            try
            {
                // With errorTryAgainCount 1, the statement is tried, retried once and then throws
                // SqlException, so exactly one retry line is expected.
                Assert.Throws<SqlException>(() => server.ExecuteSql("gamedb", "select 1"));
            }
            finally
            {
                // Unsubscribes in finally so that later logging does not feed this counter.
                JalvaDor.Debug.Debug.logEvent -= onLog;
            }
            Assert.Equal(1, retries);
        }
    }
}

/*
 * Runs xUnit checks of BaseFun helpers and extension methods with concrete inputs and expected
 * outputs. The areas covered are input validation, SQL keyword screening, byte-budget trimming,
 * array slicing, sorting and binary search, JSON lookup and joining, display-width alignment, and
 * great-circle distance. BlockingHttp starts a local HttpListener on a port from FreePort and
 * checks requests against what the server echoes back. The rest cover DataTable and DataSet
 * emptiness, duplicate detection and MD5 hex strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using JalvaDor.Basic;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JalvaDor.Tests
{
    public class BasicTests
    {
        [Fact]
        public void InputChecks()
        {
            Assert.True(BaseFun.CheckUserName("Player_01", 3, 12));
            Assert.False(BaseFun.CheckUserName("bad name", 3, 12));
            Assert.False(BaseFun.CheckUserName("ab", 3, 12));
            Assert.False(BaseFun.CheckUserName(null, 3, 12));
            Assert.True(BaseFun.CheckStringIsNum("0123"));
            Assert.False(BaseFun.CheckStringIsNum("-1") || BaseFun.CheckStringIsNum("1.5") || BaseFun.CheckStringIsNum(""));
            // When the flag is true, "中a" counts as 2 characters. In UTF-8 it is 3 + 1 = 4 bytes,
            // so the range 4..4 passes and 1..3 fails.
            Assert.True(BaseFun.CheckStringLength("中a", 2, 2, true, null));
            Assert.True(BaseFun.CheckStringLength("中a", 4, 4, false, Encoding.UTF8));
            Assert.False(BaseFun.CheckStringLength("中a", 1, 3, false, Encoding.UTF8));
            Assert.False(BaseFun.CheckStringLength(null, 0, 3, true, null));
        }

        [Fact]
        public void SqlKeywordScreening()
        {
            Assert.True(BaseFun.IsContainsSqlKey("1; DROP table users"));
            Assert.True(BaseFun.IsContainsSqlKey("exec  xp_cmdshell"));
            Assert.False(BaseFun.IsContainsSqlKey("android player"));
            Assert.False(BaseFun.IsContainsSqlKey(null));
            // The quote-based input is rejected, while "selected orders" passes, so a keyword
            // inside a longer word must not count.
            Assert.False(BaseFun.ProcessSqlStr("name' or '1'='1"));
            Assert.True(BaseFun.ProcessSqlStr("selected orders"));
            Assert.True(BaseFun.ProcessSqlStr(""));
        }

        [Fact]
        public void ByteBudgetTrimming()
        {
            // The budget is 4 UTF-8 bytes. "中" takes 3 and "文" would bring it to 6, so only "中" is
            // kept; "a中" fills exactly 4.
            Assert.Equal("中", BaseFun.GetLengthString("中文ab", 4, Encoding.UTF8));
            Assert.Equal("a中", BaseFun.GetLengthString("a中文b", 4, Encoding.UTF8));
            Assert.Equal("ab", BaseFun.GetLengthString("ab", 4, Encoding.UTF8));
            Assert.Null(BaseFun.GetLengthString(null, 4, Encoding.UTF8));
        }

        [Fact]
        public void ArraySlices()
        {
            int[] arr = { 1, 2, 3, 4, 5 };
            // Changing seg afterwards leaves arr unchanged, so GetNewArray must return a copy.
            int[] seg = new ArraySegment<int>(arr, 1, 2).GetNewArray();
            Assert.Equal(new[] { 2, 3 }, seg);
            seg[0] = 9;
            Assert.Equal(2, arr[1]);
            Assert.Equal(new[] { 3, 4 }, arr.GetNewArray(2, 2));
            Assert.Empty(arr.GetNewArray(5, 0));
        }

        [Fact]
        public void SortAndSearch()
        {
            int[] a = { 9, 5, 3, 8, 1, 0 };
            // Only indices 1 to 4 ({5,3,8,1}) are sorted; 9 and 0 at the ends stay in place. The
            // false argument sorts the same span descending.
            a.Sort(1, 4);
            Assert.Equal(new[] { 9, 1, 3, 5, 8, 0 }, a);
            a.Sort(1, 4, false);
            Assert.Equal(new[] { 9, 8, 5, 3, 1, 0 }, a);
            int[] q = { 9, 5, 3, 8, 1, 5, 0 };
            // The two 5s check that duplicates survive the sort. The descending pass covers
            // indices 0 to 5 and leaves the trailing 0 in place.
            q.QuickSort(1, 5);
            Assert.Equal(new[] { 9, 1, 3, 5, 5, 8, 0 }, q);
            q.QuickSort(0, 6, false);
            Assert.Equal(new[] { 9, 8, 5, 5, 3, 1, 0 }, q);

            int[] s = { 1, 3, 5 };
            // A missing value gives the bitwise complement of its insertion index. 4 would go at
            // 2, giving -3; 0 at 0 gives -1; 9 at 3 gives -4; an empty array gives -1.
            Assert.Equal(2, s.FindIndex(5));
            Assert.Equal(-3, s.FindIndex(4));
            Assert.Equal(-1, s.FindIndex(0));
            Assert.Equal(-4, s.FindIndex(9));
            Assert.Equal(-1, new int[0].FindIndex(1));
        }

        [Fact]
        public void ProbabilityBounds()
        {
            // Repeated 200 times so that a random draw cannot make 0 ever succeed or 1 ever fail.
            for (int i = 0; i < 200; i++)
            {
                Assert.False(BaseFun.Probability(0));
                Assert.True(BaseFun.Probability(1));
            }
        }

        [Fact]
        public void JsonFindAndJoin()
        {
            JObject o = JObject.Parse("{\"Name\":\"x\",\"age\":2}");
            // Lookup ignores case by default; passing false requires the exact key. Join writes
            // key=value pairs separated by & unless another separator is given.
            Assert.Equal("x", (string)o.Find("name"));
            Assert.Null(o.Find("name", false));
            Assert.Equal("x", (string)o.Find("Name", false));
            Assert.Null(o.Find("missing"));
            Assert.Null(o.Find(null));
            Assert.Equal("Name=x&age=2", o.Join());
            Assert.Equal("", new JObject().Join());
            Assert.Equal("a=1;b=2", new SortedList<string, int> { { "a", 1 }, { "b", 2 } }.Join(";"));
        }

        [Fact]
        public void DoubleWidthAlignment()
        {
            // Each CJK character takes two columns, so "中文ab" is 2*2 + 2 = 6.
            Assert.Equal(6, BaseFun.GetSeatLength("中文ab"));
            // A positive width pads on the left: "中文" is 4 wide, so 2 spaces bring it to 6. A
            // negative width pads on the right: "中" is 2 wide and gets 2 spaces to reach 4.
            Assert.Equal("  中文|", BaseFun.Align("中文", "|", 6));
            Assert.Equal("中  |", BaseFun.Align("中", "|", -4));
            Assert.Equal("ab  |", BaseFun.Align("ab", "|", -4));
        }

        [Fact]
        public void GreatCircleDistance()
        {
            Assert.Equal(Math.PI, BaseFun.Rad(180));
            // One degree of longitude on the equator is expected to be 111319.49 m to 2 decimals,
            // which matches an earth radius of 6378137 m.
            Assert.Equal(111319.49, BaseFun.GetDistance(0, 0, 0, 1), 2);
            Assert.Equal(0, BaseFun.GetDistance(116.4, 39.9, 116.4, 39.9));
        }

        internal static int FreePort()
        {
            // Port 0 lets the operating system pick a free port. The listener is stopped before
            // the port is returned, so the port is free but not reserved.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void BlockingHttp()
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            var server = Task.Run(() =>
            {
                // The server answers exactly four requests. Each reply echoes the method, content
                // type, body and query, which is what the asserts below compare against.
                for (int i = 0; i < 4; i++)
                {
                    var ctx = listener.GetContext();
                    string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    byte[] reply = Encoding.UTF8.GetBytes(ctx.Request.HttpMethod + " " + ctx.Request.ContentType + " " + body + ctx.Request.Url.Query);
                    ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                    ctx.Response.Close();
                }
            });
            try
            {
                string result = null;
                // With no type argument the body goes as application/json; type 0 sends form
                // encoding and type 2 sends octet-stream.
                Assert.NotNull(BaseFun.HttpPost(url, "{\"a\":\"中\"}", ref result));
                Assert.Equal("POST application/json {\"a\":\"中\"}", result);
                BaseFun.HttpPost(url, "a=1&b=2", ref result, 0);
                Assert.Equal("POST application/x-www-form-urlencoded a=1&b=2", result);
                BaseFun.HttpPost(url, "raw", ref result, 2);
                Assert.Equal("POST application/octet-stream raw", result);
                Assert.Equal(HttpStatusCode.OK, BaseFun.HttpGet(url + "?q=1", ref result).StatusCode);
                Assert.Equal("GET application/json ?q=1", result);
                // The server task must finish its four requests within 5 seconds.
                Assert.True(server.Wait(5000));
                // Nothing listens on this freshly found port, so HttpGet is expected to return
                // null.
                Assert.Null(BaseFun.HttpGet("http://127.0.0.1:" + FreePort() + "/", ref result, 2000));
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void TableEmptinessAndDuplicates()
        {
            var table = new DataTable();
            Assert.True(BaseFun.DataTableIsNullOrEmpty(null));
            Assert.True(BaseFun.DataTableIsNullOrEmpty(table));
            table.Columns.Add("id", typeof(int));
            table.Rows.Add(1);
            Assert.False(BaseFun.DataTableIsNullOrEmpty(table));
            var set = new DataSet();
            Assert.True(BaseFun.DataSetIsNullOrEmpty(null));
            // A DataSet counts as non-empty once it holds a table, even if that table has no rows.
            Assert.True(BaseFun.DataSetIsNullOrEmpty(set));
            set.Tables.Add(new DataTable());
            Assert.False(BaseFun.DataSetIsNullOrEmpty(set));

            Assert.True(BaseFun.ItemRepeat(new List<int> { 1, 2, 1 }));
            Assert.False(BaseFun.ItemRepeat(new List<int> { 1, 2, 3 }));
            // The comparer matches on the last digit, so 1 and 11 count as duplicates while 1 and
            // 12 do not.
            Assert.True(BaseFun.ItemRepeat(new[] { 1, 11 }, (a, b) => a % 10 == b % 10));
            Assert.False(BaseFun.ItemRepeat(new[] { 1, 12 }, (a, b) => a % 10 == b % 10));
        }

        [Fact]
        public void Md5()
        {
            // MD5 is expected as uppercase hexadecimal.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Encry.MD5("abc"));
            Assert.Equal("D41D8CD98F00B204E9800998ECF8427E", Encry.MD5(""));
        }
    }
}

/*
 * Tests the logging, log-file pool and coroutine scheduler, all driven through static entry
 * points. Coroutine.Update advances started coroutines step by step, Debug filters messages by a
 * level mask and passes them to its sink and logEvent, and LogPool caches lines by level, writes
 * the save level to files under logs and serves cached text through GetLog. The last test runs
 * GetLog and the private writer-switching step against a logging thread to show that no line is
 * lost.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using JalvaDor.Basic;
using JalvaDor.Debug;
using Xunit;
using Log = JalvaDor.Debug.Debug;

namespace JalvaDor.Tests
{
    /// <summary>
    /// Debug, LogPool and Coroutine hold process-wide state, so these tests never run in parallel.
    /// </summary>
    [CollectionDefinition("process-wide")]
    public class ProcessWide { }

    [Collection("process-wide")]
    public class ProcessWideTests
    {
        /// <summary>
        /// Collects each line with its level under a lock, and the test reads the list under the
        /// same lock.
        /// </summary>
        class Sink : IDebug
        {
            public readonly List<string> lines = new List<string>();
            public void AddLog(string str, DebugLevel level) { lock (lines) lines.Add(level + " " + str); }
        }

        [Fact]
        public void CoroutinesWaitAndRunChildrenFirst()
        {
            var log = new List<string>();
            // A local iterator used as a child coroutine.
            IEnumerator Child()
            {
                log.Add("child1");
                yield return null;
                log.Add("child2");
            }
            IEnumerator Parent()
            {
                log.Add("p1");
                yield return new WaitFrame(2);
                log.Add("p2");
                yield return Child();
                log.Add("p3");
                yield return new WaitMillisecond(100);
                log.Add("p4");
            }
            var sb = new StringBuilder();
            Coroutine.StartCoroutine(Parent());
            Assert.Empty(log);
            // The expected log size after each Update: p1 appears at once, WaitFrame(2) holds the
            // parent for two more updates, p2 comes on the fourth, the yielded child starts on the
            // fifth, and the child's end resumes the parent in that same update with p3.
            int[] counts = { 1, 1, 1, 2, 3, 5 };
            foreach (int count in counts)
            {
                Coroutine.Update(sb);
                Assert.Equal(count, log.Count);
            }
            Assert.Equal(new[] { "p1", "p2", "child1", "child2", "p3" }, log);
            // The 100 ms wait holds p4 back until after the sleep.
            Coroutine.Update(sb);
            Assert.Equal(5, log.Count);
            Thread.Sleep(150);
            Coroutine.Update(sb);
            Assert.Equal("p4", log.Last());
            // Update writes its end marker into the StringBuilder passed to it.
            Assert.Contains("Coroutine Update end", sb.ToString());
        }

        [Fact]
        public void DebugFiltersByMaskAndFeedsSinkAndEvent()
        {
            var sink = new Sink();
            var events = new List<string>();
            DebugLevel changed = 0;
            Action<string, DebugLevel> onLog = (s, l) => { lock (events) events.Add(s); };
            Action<DebugLevel> onChange = l => changed = l;
            Log.logEvent += onLog;
            Log.LogLevelChange += onChange;
            try
            {
                // With the Warning | Error mask, Info is dropped, while the formatted warning and
                // the null error, written as NULL, pass.
                Log.Start(sink, DebugLevel.Warning | DebugLevel.Error);
                Log.Info("dbg-info");
                Log.Warning("dbg-warn {0}", 1);
                Log.Error((object)null);
                // A null sink makes this call change nothing: the mask stays, LogLevelChange is
                // not raised, and dbg-info2 is dropped.
                Log.Start(null, DebugLevel.Info);
                Log.Info("dbg-info2");
                Assert.Equal(0, (int)changed);
                // Setting logLevel directly raises LogLevelChange and lets dbg-info3 through to
                // the earlier sink.
                Log.logLevel = DebugLevel.Info;
                Assert.Equal(DebugLevel.Info, changed);
                Log.Info("dbg-info3");

                List<string> mine;
                // Keeps only this test's lines, because the shared sink may also receive other
                // output.
                lock (sink.lines) mine = sink.lines.Where(l => l.Contains("dbg-") || l.EndsWith("NULL")).ToList();
                Assert.Equal(3, mine.Count);
                // Sink lines read "<level> [MM-dd HH:mm:ss:fff][TAG]:message", with the tag
                // spelled as the library writes it.
                Assert.Matches(@"^Warning \[\d\d-\d\d \d\d:\d\d:\d\d:\d{3}\]\[WRANING\]:dbg-warn 1$", mine[0]);
                Assert.EndsWith("[ERROR]:NULL", mine[1]);
                Assert.EndsWith("[INFO]:dbg-info3", mine[2]);
                // The same three lines also reach logEvent.
                lock (events) Assert.Equal(3, events.Count(e => e.Contains("dbg-") || e.EndsWith("NULL")));
            }
            finally
            {
                Log.logEvent -= onLog;
                Log.LogLevelChange -= onChange;
            }

            // GetRunTime returns the elapsed milliseconds once and 0 for an id already read; each
            // StartTiming call gives a new id.
            string id = Log.StartTiming();
            Thread.Sleep(20);
            Assert.True(Log.GetRunTime(id) >= 15);
            Assert.Equal(0, Log.GetRunTime(id));
            Assert.NotEqual(Log.StartTiming(), Log.StartTiming());
            long t = Log.timevalue;
            // timevalue advances on its own between reads.
            Assert.True(SpinWait.SpinUntil(() => Log.timevalue > t, 3000));
        }

        [Fact]
        public void LogPoolWritesSaveLevelAndReadsBack()
        {
            string mark = Guid.NewGuid().ToString("N");
            DebugLevel saved = 0;
            Action<DebugLevel> onSave = l => saved = l;
            LogPool.SaveLevelChange += onSave;
            try
            {
                // ImportantLogCacheCount 1 keeps only the newest important line in the cache, and
                // saveLevel Error sends only errors to the file.
                LogPool.Start(new LogConfig
                {
                    saveLevel = DebugLevel.Error,
                    logLevel = DebugLevel.ImportantLog | DebugLevel.Info | DebugLevel.Error,
                    ImportantLogCacheCount = 1
                });
            }
            finally
            {
                LogPool.SaveLevelChange -= onSave;
            }
            // Start raised SaveLevelChange with the new save level.
            Assert.Equal(DebugLevel.Error, saved);
            Log.ImportantLog("m1" + mark);
            Log.ImportantLog("m2" + mark);
            Log.Info("m3" + mark);
            Log.Error("m4" + mark);
            // Warning is outside the log mask, so this line is never recorded.
            Log.Warning("m0" + mark);
            LogPool.Flush();

            // FileShare.ReadWrite lets the file be read while the pool still holds it for writing,
            // and Single requires exactly one file to hold this run's mark.
            string file = Directory.GetFiles(Path.Combine(Directory.GetCurrentDirectory(), "logs"), "*.log")
                .Select(f => { using (var r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return r.ReadToEnd(); })
                .Single(t => t.Contains(mark));
            Assert.Contains("[ERROR]:m4" + mark, file);
            Assert.DoesNotContain("m3" + mark, file);
            Assert.DoesNotContain("m2" + mark, file);

            // The first GetLog for a mask returns the whole cache in logging order: m1 was pushed
            // out by m2, m3 is Info, and m0 was never logged.
            string full = LogPool.GetLog(DebugLevel.ImportantLog | DebugLevel.Error);
            Assert.DoesNotContain("m1" + mark, full);
            Assert.DoesNotContain("m3" + mark, full);
            Assert.DoesNotContain("m0" + mark, full);
            int m2 = full.IndexOf("m2" + mark), m4 = full.IndexOf("m4" + mark);
            Assert.True(m2 >= 0 && m4 > m2);

            Log.ImportantLog("m5" + mark);
            // Repeating the same mask returns only the lines added since the last call, while a
            // different mask such as Info gets a full read.
            string inc = LogPool.GetLog(DebugLevel.ImportantLog | DebugLevel.Error);
            Assert.Contains("m5" + mark, inc);
            Assert.DoesNotContain("m2" + mark, inc);
            Assert.DoesNotContain("m4" + mark, inc);
            Assert.Contains("m3" + mark, LogPool.GetLog(DebugLevel.Info));

            // While another thread logs, full rebuilds followed by incremental reads skip no line,
            // and switching to the next day's file (the midnight timer's step) loses no write.
            LogPool.Start(new LogConfig { errorCacheCount = 100000, logLevel = DebugLevel.Error, saveLevel = DebugLevel.Error });
            // Reflection reaches the private singleton and its writer-switching method so that
            // file changes can be triggered on demand.
            var pool = typeof(LogPool).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var switchWriter = typeof(LogPool).GetMethod("SwitchWriter", BindingFlags.NonPublic | BindingFlags.Instance);
            Exception failure = null;
            // Writes 20000 numbered error lines, all within the 100000-line error cache, and keeps
            // any exception for the main thread to check.
            var logger = new Thread(() =>
            {
                try { for (int i = 0; i < 20000; i++) Log.Error("c" + i + "#" + mark); }
                catch (Exception e) { failure = e; }
            });
            logger.Start();
            // Alternating the mask forces a full rebuild each round, followed by two incremental
            // reads of the same mask, and the three reads together must hold c0 to cN with no gap.
            for (int round = 0; logger.IsAlive; round++)
            {
                var level = round % 2 == 0 ? DebugLevel.Error : DebugLevel.Error | DebugLevel.Fatal;
                string text = LogPool.GetLog(level) + LogPool.GetLog(level) + LogPool.GetLog(level);
                // Twenty writer switches per round, each to a distinct time, happen while lines
                // are still being written.
                for (int day = 0; day < 20; day++) switchWriter.Invoke(pool, new object[] { new DateTime(2001, 1, 1).AddMinutes(round * 20 + day) });
                // The sorted ids must equal 0 to count − 1, and the failure message names the
                // first missing one.
                var ids = Regex.Matches(text, @":c(\d+)#").Select(m => int.Parse(m.Groups[1].Value)).OrderBy(i => i).ToList();
                Assert.True(ids.SequenceEqual(Enumerable.Range(0, ids.Count)), "a gap before line c" + ids.Where((id, i) => id != i).FirstOrDefault());
            }
            // The logger thread must finish without an exception.
            Assert.Null(failure);
            // Deletes the log files created by the simulated switches.
            foreach (string old in Directory.GetFiles(Path.Combine(Directory.GetCurrentDirectory(), "logs"), "0101*.log")) File.Delete(old);
        }
    }
}

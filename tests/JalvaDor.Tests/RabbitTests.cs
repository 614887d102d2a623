/*
 * Exercises RabbitManager against a live local broker and, in the last test, the Message pool on
 * its own. Each test builds a small topology from uniquely suffixed names, starts a manager, then
 * drives publishes, gets, consumers or RPC calls. It checks the outcome through queue message
 * counts, callbacks and captured log lines. Cleanup in finally deletes what the test declared and
 * closes every manager it opened. Logged hooks the shared Debug event so a test can assert on the
 * lines a call writes.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using JalvaDor.Debug;
using JalvaDor.RabbitMQ;
using Xunit;
using Log = JalvaDor.Debug.Debug;

namespace JalvaDor.Tests
{
    /// <summary>
    /// Against the rabbitmq-server that test.sh starts on 127.0.0.1. Debug and MessagePool are
    /// process-wide, so these tests share that collection.
    /// </summary>
    [Collection("process-wide")]
    public class RabbitTests
    {
        /// <summary>
        /// xunit builds a new class instance per test, so each test gets its own suffix: the first
        /// 8 hex characters of an "N" formatted Guid.
        /// </summary>
        readonly string id = Guid.NewGuid().ToString("N").Substring(0, 8);
        string ex { get { return "ex." + id; } }
        string q { get { return "q." + id; } }

        /// <summary>
        /// The base topology is one non-durable exchange ex, bound with key "k" to an exclusive
        /// queue q. Extra exchanges are appended after ex, so exchanges[0] stays ex, which the
        /// first test relies on when it sets the alternate exchange.
        /// </summary>
        RabbitConfig Config(params ExchangeInfo[] more)
        {
            return new RabbitConfig
            {
                username = "guest",
                password = "guest",
                vhost = "/",
                exchanges = new[] { new ExchangeInfo { name = ex, durable = false } }.Concat(more).ToArray(),
                queues = new[] { new QueueInfo { name = q, exclusive = true } },
                binds = new[] { new BindInfo { destination = q, source = ex, routingkey = "k" } }
            };
        }

        /// <summary>
        /// Starts with the base config; each caller closes the manager in its finally block.
        /// </summary>
        RabbitManager Start()
        {
            var mq = new RabbitManager();
            mq.Start(Config());
            return mq;
        }

        /// <summary>
        /// Messages come from the process-wide MessagePool, one reason the class shares the
        /// "process-wide" collection.
        /// </summary>
        static Message NewMessage(string exchange, string routingkey, string body)
        {
            var msg = MessagePool.GetMessage();
            msg.exchange = exchange;
            msg.routingkey = routingkey;
            msg.bodystr = body;
            return msg;
        }

        /// <summary>Lines that reach Debug.logEvent while action runs, with Error and Fatal let through.</summary>
        static string[] Logged(Action action, Func<ConcurrentQueue<string>, bool> until = null)
        {
            // A concurrent queue, because the log event may fire on broker callback threads while
            // the test thread reads it.
            var lines = new ConcurrentQueue<string>();
            Action<string, DebugLevel> onLog = (s, l) => lines.Enqueue(s);
            Log.logLevel = DebugLevel.Error | DebugLevel.Fatal;
            Log.logEvent += onLog;
            try
            {
                action();
                // With no predicate the wait always runs the full 200 ms to pick up lines logged
                // asynchronously, and its false result is ignored. With a predicate it ends as
                // soon as the predicate holds, or after 5 s.
                SpinWait.SpinUntil(() => until != null && until(lines), until == null ? 200 : 5000);
            }
            finally
            {
                // Unsubscribing in finally keeps a throwing action from leaving the handler in
                // place to capture other tests' lines.
                Log.logEvent -= onLog;
            }
            return lines.ToArray();
        }

        [Fact]
        public void StartDeclaresExchangesQueuesAndBindings()
        {
            // Start without a config is expected to throw ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => new RabbitManager().Start());
            var config = Config(new ExchangeInfo { name = "alt." + id, type = "fanout", durable = false },
                new ExchangeInfo { name = "fan." + id, type = "fanout", durable = false });
            // Messages on ex that match no binding go to alt, a fanout exchange bound to altq with
            // an empty key.
            config.exchanges[0].alternate_exchange = "alt." + id;
            // Here q is capped at 2 messages and uses startClear. dl dead-letters to ex with key
            // "k", so a message rejected from dl lands in q.
            config.queues = new[]
            {
                new QueueInfo { name = q, x_max_length = 2, startClear = true },
                new QueueInfo { name = "altq." + id },
                new QueueInfo { name = "dl." + id, x_dead_letter_exchange = ex, x_dead_routing_key = "k" }
            };
            // An exchange-to-exchange binding: fan forwards everything to ex, and ex routes key
            // "k" on to q.
            config.binds = config.binds.Concat(new[]
            {
                new BindInfo { destination = "altq." + id, source = "alt." + id, routingkey = "" },
                new BindInfo { destination = ex, source = "fan." + id, routingkey = "", bindType = "exchange" }
            }).ToArray();
            var mq = new RabbitManager();
            var other = new RabbitManager();
            try
            {
                mq.Start(config);
                Assert.True(mq.ExchangeExists(ex) && mq.ExchangeExists("alt." + id) && mq.ExchangeExists("fan." + id));
                Assert.False(mq.ExchangeExists("none." + id));
                Assert.Null(mq.GetQueueInfo("none." + id));

                // The message travels fan → ex → q.
                Assert.True(mq.BasicPublish_Result(NewMessage("fan." + id, "k", "via fan"), true));
                Assert.Equal("via fan", mq.GetMessage(q).bodystr);
                // Key "unbound" matches nothing on ex, so the alternate exchange delivers the
                // message to altq.
                Assert.True(mq.BasicPublish_Result(NewMessage(ex, "unbound", "to alt"), true));
                Assert.Equal("to alt", mq.GetMessage("altq." + id).bodystr);
                // Three messages go into a queue limited to 2, so its count stays at 2.
                for (int i = 0; i < 3; i++) Assert.True(mq.BasicPublish_Result(NewMessage(ex, "k", "m" + i), true));
                Assert.Equal(2u, mq.GetQueueInfo(q).MessageCount);

                var connection = mq.connection;
                // A second Start on the same manager logs its already-started line and keeps the
                // existing connection.
                Assert.Contains(Logged(() => mq.Start(config)), l => l.Contains("已启动过"));
                Assert.Same(connection, mq.connection);
                // Another manager starting the same config redeclares q with startClear, which
                // empties it: the count drops from 2 to 0.
                other.Start(config);
                Assert.Equal(0u, mq.GetQueueInfo(q).MessageCount);

                // The empty exchange name is the default exchange, which routes by queue name
                // straight to dl.
                Assert.True(mq.BasicPublish_Result(NewMessage("", "dl." + id, "dead"), true));
                // The test expects this NAck to reject without requeue, so the broker dead-letters
                // the message through ex with key "k" into q. The wait covers that asynchronous
                // hop.
                Assert.True(mq.GetMessage("dl." + id, false).NAck());
                Assert.True(SpinWait.SpinUntil(() => mq.GetQueueInfo(q).MessageCount == 1, 5000));
                // The routing key "k" is the one set by x_dead_routing_key.
                Assert.Equal("k", mq.GetMessage(q).routingkey);
            }
            finally
            {
                // The non-exclusive queues declared in this test are deleted explicitly here, even
                // when an assertion fails.
                mq.DelQueue(q);
                mq.DelQueue("altq." + id);
                mq.DelQueue("dl." + id);
                foreach (var e in new[] { ex, "alt." + id, "fan." + id }) mq.DelExchange(e);
                mq.Close();
                other.Close();
            }
        }

        [Fact]
        public void PublishConfirmsReturnsAndRefuses()
        {
            var mq = Start();
            try
            {
                var results = new ConcurrentQueue<string>();
                var own = new ConcurrentQueue<string>();
                string returned = null;
                // The manager-level SendResult event receives confirms for messages that carry no
                // callback of their own.
                mq.SendResult += m => results.Enqueue(m.bodystr + ":" + m.success);
                mq.notRoutingOk += m => returned = m.routingkey + ":" + m.bodystr;

                mq.BasicPublish(NewMessage(ex, "k", "one"), false);
                var two = NewMessage(ex, "k", "two");
                // A message's own SendResult takes its confirm instead of the event, so results
                // never holds "two".
                two.SendResult = m => own.Enqueue(m.bodystr + ":" + m.success);
                mq.BasicPublish(two, false);
                var lost = NewMessage(ex, "nobody", "lost");
                // A mandatory message with no matching binding is returned through notRoutingOk,
                // and it is still confirmed as "lost:True".
                lost.mandatory = true;
                mq.BasicPublish(lost, false);
                Assert.True(SpinWait.SpinUntil(() => results.Count == 2 && own.Count == 1 && returned != null, 5000));
                // Ordering by whether the length is 8 puts "one:True" (8 chars) before "lost:True"
                // (9), so the order in which confirms arrive doesn't matter.
                Assert.Equal(new[] { "one:True", "lost:True" }, results.OrderByDescending(r => r.Length == 8));
                Assert.Equal("two:True", own.Single());
                Assert.Equal("nobody:lost", returned);
                // NoAckCount falls back to 0 once every pending confirm is resolved.
                Assert.Equal(0, mq.NoAckCount);

                var three = NewMessage(ex, "k", "three");
                // With true, the test expects the message to be released after sending: reading
                // bodystr then throws, as it does on a message put back in the pool.
                Assert.True(mq.BasicPublish_Result(three, true));
                Assert.Throws<Exception>(() => three.bodystr);
                // q now holds one, two and three. The returned "lost" message never arrived there.
                Assert.Equal(3u, mq.GetQueueInfo(q).MessageCount);

                // Empty and null bodies are refused: the result is false, nothing is queued and no
                // confirm is left pending.
                Assert.False(mq.BasicPublish_Result(NewMessage(ex, "k", ""), false));
                Assert.False(mq.BasicPublish_Result(NewMessage(ex, "k", null), false));
                mq.BasicPublish(NewMessage(ex, "k", null), true);
                Assert.Equal(0, mq.NoAckCount);
                Assert.Equal(3u, mq.GetQueueInfo(q).MessageCount);

                // the broker closes the channel for a missing exchange: the pending message fails
                mq.BasicPublish(NewMessage("none." + id, "k", "gone"), false);
                // The pending confirm is resolved as failed, and the counter returns to 0.
                Assert.True(SpinWait.SpinUntil(() => results.Contains("gone:False"), 5000));
                Assert.Equal(0, mq.NoAckCount);
            }
            finally
            {
                mq.DelExchange(ex);
                mq.Close();
            }
        }

        [Fact]
        public void GetMessageAndConsumers()
        {
            var mq = Start();
            try
            {
                foreach (var body in new[] { "a", "b" }) mq.BasicPublish_Result(NewMessage(ex, "k", body), true);
                var a = mq.GetMessage(q);
                Assert.Equal("a", a.bodystr);
                // The default get auto-acknowledges, so a is removed from the queue.
                Assert.True(a.noAck);
                Assert.Equal(ex, a.exchange);
                // Passing false leaves b unacknowledged. NAck(false, true) requeues it, so the
                // next get returns b with redelivered set.
                var b = mq.GetMessage(q, false);
                Assert.False(b.redelivered);
                Assert.True(b.NAck(false, true));
                var again = mq.GetMessage(q, false);
                Assert.Equal("b", again.bodystr);
                Assert.True(again.redelivered);
                Assert.True(again.Ack());
                // An empty queue yields null.
                Assert.Null(mq.GetMessage(q));

                var received = new BlockingCollection<string>();
                var consumer = new Consumer { queue = q, Receive = m => received.Add(m.routingkey + ":" + m.bodystr) };
                mq.AddConsumer(consumer);
                // AddConsumer fills in the consumer tag.
                Assert.False(string.IsNullOrEmpty(consumer.consumertag));
                mq.BasicPublish_Result(NewMessage(ex, "k", "c"), true);
                Assert.True(received.TryTake(out string got, 5000));
                Assert.Equal("k:c", got);
                mq.RemoveConsumer(consumer);
                mq.BasicPublish_Result(NewMessage(ex, "k", "d"), true);
                // After RemoveConsumer, d is not delivered to the callback within 500 ms and stays
                // in q for GetMessage.
                Assert.False(received.TryTake(out got, 500));
                Assert.Equal("d", mq.GetMessage(q).bodystr);
            }
            finally
            {
                mq.DelExchange(ex);
                mq.Close();
            }
        }

        [Fact]
        public void RpcCallIsAnsweredOrTimesOut()
        {
            var mq = Start();
            try
            {
                var responder = new Consumer
                {
                    queue = q,
                    Receive = request =>
                    {
                        // The reply goes through the default exchange to the request's ReplyTo
                        // queue and carries the request's CorrelationId.
                        var reply = NewMessage("", request.propertis.ReplyTo, "echo:" + request.bodystr);
                        reply.propertis = mq.GetBasicProperties();
                        reply.propertis.CorrelationId = request.propertis.CorrelationId;
                        mq.BasicPublish_Result(reply, true);
                    }
                };
                mq.AddConsumer(responder);
                var rpc = mq.CreateRpcClient();
                // One client answers successive calls.
                Assert.Equal("echo:hi", rpc.Call(ex, "k", "hi"));
                Assert.Equal("echo:again", rpc.Call(ex, "k", "again"));
                var started = DateTime.Now;
                // Key "nobody" reaches no responder, so Call with a 300 ms timeout returns null
                // only after at least that long.
                Assert.Null(rpc.Call(ex, "nobody", "hi", 300));
                Assert.True((DateTime.Now - started).TotalMilliseconds >= 300);
            }
            finally
            {
                mq.DelExchange(ex);
                mq.Close();
            }
        }

        [Fact]
        public void QueueAndExchangeUpkeepAndBlocking()
        {
            var mq = Start();
            // Declared with no name, the queue gets a broker-generated "amq.gen-" name.
            var info = mq.DeclareQueue();
            Assert.StartsWith("amq.gen-", info.QueueName);
            Assert.NotNull(mq.GetQueueInfo(info.QueueName));
            Assert.True(mq.DelQueue(info.QueueName) > 0);
            Assert.Null(mq.GetQueueInfo(info.QueueName));
            Assert.True(mq.DelExchange(ex));
            Assert.False(mq.ExchangeExists(ex));
            // each call closes the channel it opens (m_models: the connection's open channels)
            var models = (System.Collections.ICollection)typeof(global::RabbitMQ.Client.Framing.Impl.AutorecoveringConnection)
                .GetField("m_models", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(mq.connection);
            // The channel count taken before the calls must stay the same after each one.
            int open = models.Count;
            // ex is already deleted, so the ExchangeExists and DelExchange calls hit a missing
            // exchange, and the count must still not grow.
            foreach (Action call in new Action[] { () => mq.GetQueueInfo(q), () => mq.ExchangeExists(ex), () => mq.DelQueue(q), () => mq.DelExchange(ex) })
            {
                call();
                Assert.Equal(open, models.Count);
            }

            Func<string, bool> isFatal = l => l.Contains("[FATAL]:RabbitMQ");
            // The blocked and unblocked notifications each log a FATAL RabbitMQ line; the wait
            // stops once two are seen.
            var lines = Logged(() => { mq.ConnectionBlocked(); mq.ConnectionUnBlocked(); }, all => all.Count(isFatal) >= 2)
                .Where(isFatal).ToArray();
            Assert.Equal(2, lines.Length);
            Assert.Contains("auto blocked", lines[0]);
            mq.Close();
            // Close clears the connection reference.
            Assert.Null(mq.connection);
        }

        [Fact]
        public void MessageCloneTextAndPool()
        {
            var msg = MessagePool.GetMessage("id-1");
            msg.exchange = "x";
            msg.routingkey = "k";
            msg.bodystr = "hello";
            msg.mandatory = true;
            // Clone copies the id, body and mandatory flag into a separate instance.
            var copy = msg.Clone();
            Assert.NotSame(msg, copy);
            Assert.Equal("id-1", copy.id);
            Assert.Equal("hello", copy.bodystr);
            Assert.True(copy.mandatory);
            Assert.Equal(Encoding.UTF8.GetBytes("hello"), msg.body);
            Assert.Contains("routingkey:k", msg.ToString());
            Assert.Contains("body:hello", msg.ToString());
            // Ack returns false for a message that was never fetched from a broker.
            Assert.False(msg.Ack());

            var kept = msg;
            // PutMessage returns the message to the pool and nulls the caller's variable. kept
            // still points at the recycled instance, so ToString and Clone on it throw.
            MessagePool.PutMessage(ref msg);
            Assert.Null(msg);
            Assert.Throws<Exception>(() => kept.ToString());
            Assert.Throws<Exception>(() => kept.Clone());
            var reused = MessagePool.GetMessage();
            // The next GetMessage hands back that same instance, reset: no body and a new id.
            Assert.Same(kept, reused);
            Assert.Null(reused.bodystr);
            Assert.Null(reused.body);
            Assert.NotEqual("id-1", reused.id);
        }
    }
}

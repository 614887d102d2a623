/*
 * Request-reply client over its own RabbitMQ connection. One channel consumes a server-named reply
 * queue with auto-ack. Call publishes a request tagged with a fresh correlation id and that queue
 * as ReplyTo, then polls a shared dictionary every 10 ms until the reply for that id arrives or
 * the wait expires. Replies are stored by the consumer callback on a background task and removed
 * by the waiting call.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalvaDor.RabbitMQ
{
    /// <summary>
    /// Desc:Rpc客户端
    /// </summary>
    public class RpcClient
    {
        private IModel channel;
        private IConnection connection;
        private RabbitConfig config;
        private ushort prefetchCount;
        private EventingBasicConsumer consumer;
        private string reply_queue;
        private readonly object lockObj = new object();
        /// <summary>
        /// Replies keyed by correlation id, filled by Receive and emptied by GetReplyResult.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> respQueue = new ConcurrentDictionary<string, string>();
        
        //创建Rpc链接
        internal RpcClient(RabbitConfig config,ushort prefetchCount)
        {
            this.config = config;
            this.prefetchCount = prefetchCount;
            ConnectionFactory factory = new ConnectionFactory();
            factory.UserName = config.username;
            factory.Password = config.password;
            factory.VirtualHost = config.vhost;
            factory.HostName = config.host;
            factory.Port = config.port;
            factory.AutomaticRecoveryEnabled = true;//网络断开后自动连接
                                                    //初始化连接
            connection = factory.CreateConnection();
            CreateChannel();
        }
        /// <summary>
        /// 随Rpc管理类操作结束
        /// </summary>
        internal void Close()
        {
            // Closing the connection also closes the channel, and since the reply queue is
            // exclusive, the broker drops it.
            connection.Close();
        }
        //初始化建立信道
        private void CreateChannel()
        {
            channel=connection.CreateModel();
            // A server-named exclusive queue belongs to this connection alone, so replies cannot
            // reach other clients. A recreated channel gets a new name, which later calls send as
            // ReplyTo.
            var replyOk = channel.QueueDeclare();
            reply_queue = replyOk.QueueName;
            consumer = new EventingBasicConsumer(channel);
            consumer.Received += Receive;
            channel.BasicQos(0, prefetchCount, false);
            // Auto-ack removes replies from the broker on delivery, so a reply not stored here is
            // not redelivered.
            channel.BasicConsume(reply_queue, true, consumer);
        }

        /// <summary>
        /// 异步管理消息
        /// 开启线程分配
        /// </summary>
        private void Receive(object model, BasicDeliverEventArgs msg)
        {
            //开启一个线程添加,必须等Call到释放之后才能从字典移除
           Task.Factory.StartNew(()=> {
                if(msg.BasicProperties==null)
                {
                    return;
                }
                // A second reply with the same correlation id fails TryAdd and is only logged; the
                // first one stays until a call removes it.
                if (!respQueue.TryAdd(msg.BasicProperties.CorrelationId, Encoding.UTF8.GetString(msg.Body)))
                {
                    Debug.Debug.Error("RPC发送消息失败!" + msg.BasicProperties.CorrelationId);
                }
            });
        }

        /// <summary>
        /// 获取返回消息
        /// </summary>
        private string GetReplyResult(string correlationId,int waitTime=3000)
        {
            //超时时间
            var waitTo = DateTime.Now.AddMilliseconds(waitTime);
            while (true)
            {
                string s;
                if (respQueue.TryRemove(correlationId, out s))
                {
                    return s;
                }
                if(DateTime.Now > waitTo)
                {
                    return null;
                }
                // Example: with waitTime 3000, the loop checks about every 10 ms for roughly 3
                // seconds, then returns null.
                Thread.Sleep(10);
            }
        }
        /// <summary>
        /// 调用远程Rpc
        /// </summary>
        public string Call(string exchange,string routingkey,string message,int waitTime=3000)
        {
            var corrId = Guid.NewGuid().ToString();
            try
            {
                lock (lockObj)
                {
                    if(channel==null || channel.IsClosed)
                    {
                        // A closed channel is replaced before publishing, which also creates a new
                        // reply queue.
                        CreateChannel();
                    }
                    var props = channel.CreateBasicProperties();
                    props.ReplyTo =reply_queue;
                    props.CorrelationId = corrId;
                    channel.BasicPublish(exchange, routingkey, props, Encoding.UTF8.GetBytes(message));
                }
                // The wait happens outside lockObj, so other calls can publish while this one
                // waits. null means a timeout or an exception.
                return GetReplyResult(corrId,waitTime);
            }
            catch(Exception ex)
            {
                Debug.Debug.Error("Rpc出现错误!"+ex.ToString());
                return null;
            }
        }
    }
}

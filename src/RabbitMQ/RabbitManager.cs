/*
 * Manages one RabbitMQ connection for declaring, publishing, polling and consuming. Start opens
 * the connection, creates a producer channel in publisher-confirm mode, and declares the
 * configured exchanges, queues and bindings on it. Publishes go through that single channel under
 * lockobj. Asynchronous publishes wait in waitAck, keyed by sequence number, until the broker's
 * ack or nack or the channel's shutdown completes them; completion invokes the message's own
 * SendResult or else the manager's event, and auto-free messages then return to MessagePool.
 * Polling uses a separate lazily created channel, and each consumer gets its own channel. Close
 * disposes the connection and every RPC client created here.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace JalvaDor.RabbitMQ
{
    /// <summary>
    /// Desc:RabbitMQ连接和操作管理类
    /// </summary>
    public class RabbitManager
    {
        #region 属性字段
        /// <summary>
        /// 配置
        /// </summary>
        public RabbitConfig config { get; private set; }
        
        /// <summary>
        /// 事件
        /// 消息发送状态事件(成功)
        /// </summary>
        public event MessageHandle SendResult;
        
        /// <summary>
        /// 消息返回(失败)
        /// </summary>
        public event MessageHandle notRoutingOk;

        /// <summary>
        /// 等待确认的消息
        /// </summary>
        private ConcurrentDictionary<ulong, Message> waitAck { get; } = new ConcurrentDictionary<ulong, Message>();

        /// <summary>
        /// 生产者信道锁
        /// </summary>
        private readonly object lockobj = new object();

        /// <summary>
        /// 创建的Rpc客户端
        /// </summary>
        private readonly ConcurrentBag<RpcClient> rpcs = new ConcurrentBag<RpcClient>();

        /// <summary>
        /// Creates an idle manager; nothing connects until Start supplies a config.
        /// </summary>
        public RabbitManager()
        {
        }

        /// <summary>
        /// 未确认数量
        /// </summary>
        public int NoAckCount { get { return waitAck.Count; } }

        /// <summary>
        /// 启动(首次,config==null)
        /// </summary>
        /// <param name="config"></param>
        public void Start(RabbitConfig config=null)
        {
            // Start refuses to run while a connection exists. After Close sets connection to null,
            // Start() with no argument reconnects using the config stored earlier.
            if (connection != null)
            {
                Debug.Debug.Error("已启动过!");
                return;
            }
            if(config!=null)
            {
                this.config = config;
            }
            if (this.config==null)
            {
                throw new ArgumentNullException("config is null");
            }
            Connection();
        }
        
        /// <summary>
        /// 连接
        /// </summary>
        public IConnection connection { get; private set; }

        /// <summary>
        /// 生产者信道
        /// </summary>
        private IModel producer { get; set; }

        /// <summary>
        /// 信息获取信道(非长连接)
        /// </summary>
        private IModel infoChannel { get; set; }

        #endregion
        #region 初始化

        /// <summary>
        /// 连接管理
        /// </summary>
        private void Connection()
        {
            ConnectionFactory factory = new ConnectionFactory();
            factory.UserName = config.username;
            factory.Password = config.password;
            factory.VirtualHost = config.vhost;
            factory.HostName = config.host;
            factory.Port = config.port;
            // Automatic recovery lets the client library reopen the connection and its channels
            // after a network failure.
            factory.AutomaticRecoveryEnabled = true;//网络断开后自动连接
            //初始化连接
            if (connection != null)
            {
                connection.ConnectionBlocked -= ConnectionBlockedEventHandler;
                connection.ConnectionUnblocked -= ConnectionUnblockedEventHandler;
            }

            connection = factory.CreateConnection();
            connection.ConnectionBlocked += ConnectionBlockedEventHandler;
            connection.ConnectionUnblocked += ConnectionUnblockedEventHandler;
            //初始化一个信道作为生产者
            Debug.Debug.Log("链接创建生产者!");
            // The declarations below all run on the producer channel, so it is created first.
            CreateProducer();
            DeclareExchange(config.exchanges);
            DeclareQueue(config.queues);
            Bind(config.binds);
        }

        /// <summary>
        /// 创建生产者
        /// </summary>
        private void CreateProducer()
        {
            try
            {
                Debug.Debug.Log("创建生产者:" + System.Threading.Thread.CurrentThread.ManagedThreadId);
                producer = connection.CreateModel();
                // Confirm mode makes the broker ack or nack each publish. This drives MessageAck
                // and MessageNAck for asynchronous sends and lets WaitForConfirms work for
                // synchronous ones.
                producer.ConfirmSelect();//确认信号开启
                producer.ModelShutdown += ModelShutdown;//信道断开自动重连
                // BasicReturn fires for mandatory publishes that no queue accepted.
                producer.BasicReturn += MessageReturn;//消息未被发送到队列事件
                producer.BasicAcks += MessageAck;//消息接受确认事件
                producer.BasicNacks += MessageNAck;//消息未被确认事件
            }
            catch (Exception ex)
            {
                // A failure is only logged. BasicPublish and GetBasicProperties check producer for
                // null and attempt creation again.
                Debug.Debug.Error("创建生产者出错!" + ex);
            }
        }

        /// <summary>
        /// 链接阻塞事件
        /// </summary>
        private void ConnectionBlockedEventHandler(object sender, ConnectionBlockedEventArgs args)
        {
            Debug.Debug.Fatal("RabbitMQ 消息阻塞,链接被禁用!"+args.Reason);
        }
        
        /// <summary>
        /// 链接阻塞结束恢复事件
        /// </summary>
        private void ConnectionUnblockedEventHandler(object sender, EventArgs args)
        {
            Debug.Debug.Fatal("RabbitMQ 消息解除阻塞!");
        }
        
        /// <summary>
        /// 链接临时阻塞,发送消息会触发事件
        /// </summary>
        public void ConnectionBlocked()
        {
            if (connection == null)
            {
                return;
            }
            // HandleConnectionBlocked raises the connection's blocked event locally, which runs
            // ConnectionBlockedEventHandler; ConnectionUnBlocked undoes it the same way.
            connection.HandleConnectionBlocked("auto blocked");
        }

        /// <summary>
        /// 链接解除临时阻塞
        /// </summary>
        public void ConnectionUnBlocked()
        {
            if (connection == null)
            {
                return;
            }
            connection.HandleConnectionUnblocked();
        }

        /// <summary>
        /// 创建信息获取信道
        /// </summary>
        private void CreateInfoChannel()
        {
            try
            {
                infoChannel = connection.CreateModel();
                // Shares ModelShutdown with the producer, which tells the two channels apart by
                // checking which one is closed.
                infoChannel.ModelShutdown += ModelShutdown;
            }
            catch (Exception ex)
            {
                Debug.Debug.Error("创建信息获取通道出错!" + ex.ToString());
            }
        }

        #endregion
        #region 消息收发调用的回调
        /// <summary>
        /// 消息成功发送到消息队列服务器反馈
        /// </summary>
        private void MessageAck(object model, BasicAckEventArgs args)
        {
            // The ack and nack handlers both lead into DoAck and differ only in the success flag.
            DoAck(model, args.DeliveryTag, args.Multiple, true);
        }

        /// <summary>
        /// 执行ACK
        /// </summary>
        /// <param name="deliverytag"></param>
        /// <param name="multiple"></param>
        private void DoAck(object model,ulong deliverytag,bool multiple,bool success)
        {
            //消息处理结果处理
            void DoAck(Message _msg, bool _success)
            {
                // Records the broker's verdict on the pooled message before any callback sees it.
                _msg.success = _success;
                //有独立的发送消息回调
                if (_msg.SendResult != null)
                {
                    // A message's own SendResult takes precedence; the manager-wide event fires
                    // only when it is null, so one completion yields one callback.
                    _msg.SendResult(_msg);
                }
                else
                {
                    SendResult?.Invoke(_msg);
                }
                //是否自动释放
                if (_msg.isAutoFree)
                {
                    // After PutMessage the message is back in the pool, so the callback is the
                    // last point where it may be used.
                    MessagePool.PutMessage(ref _msg);
                }
            }

            Message msg;
            //是否批量确认小于等于的,找到依次响应调用
            if (!multiple)
            {  
                // TryRemove makes each pending message complete only once, even if an ack and a
                // channel shutdown race for it.
                if(waitAck.TryRemove(deliverytag,out msg))
                {
                    DoAck(msg, success);
                }
            }
            else
            {
                // With multiple set, the broker confirms every tag up to deliverytag. Example:
                // pending tags 5, 6 and 8 with an ack for 6 complete 5 and 6 and leave 8. Tags are
                // collected first and removed afterwards rather than during enumeration.
                List<ulong> deltags = new List<ulong>();
                foreach (var kv in waitAck)
                {
                    if(kv.Value.deliveryTag<= deliverytag)
                    {
                        deltags.Add(kv.Value.deliveryTag);
                    }
                }
                foreach(var i in deltags)
                {
                    if (waitAck.TryRemove(i, out msg))
                    {
                        DoAck(msg, success);
                    }
                }
            }
        }

        /// <summary>
        /// 消息未成功发送反馈
        /// </summary>
        private void MessageNAck(object model, BasicNackEventArgs args)
        {
            DoAck(model, args.DeliveryTag, args.Multiple, false);
        }

        /// <summary>
        /// 信道断开
        /// </summary>
        private void ModelShutdown(object model, ShutdownEventArgs reason)
        {
            Debug.Debug.Warning("信道断开事件:"+System.Threading.Thread.CurrentThread.ManagedThreadId);
            // This branch runs when the producer is closed. Its handlers are detached and the
            // field is cleared, so the next publish builds a fresh channel. Then DoAck with
            // ulong.MaxValue and multiple set fails every message still waiting in waitAck.
            if (producer!=null && producer.IsClosed)
            {
                Debug.Debug.Info("剩余确认数量:" + waitAck.Count);
                producer.ModelShutdown -= ModelShutdown;
                producer.BasicReturn -= MessageReturn;
                producer.BasicAcks -= MessageAck;
                producer.BasicNacks -= MessageNAck;
                producer = null;
                //等待确认的消息都按发送失败回调
                DoAck(model, ulong.MaxValue, true, false);
                
            }
            else if (infoChannel != null && infoChannel.IsClosed)
            {
                // An info channel found closed is dropped, so GetMessage creates a new one.
                infoChannel = null;
            }
            Debug.Debug.Error("信道断开:" + reason);
        }

        /// <summary>
        /// 消息被撤回
        /// </summary>
        private void MessageReturn(object model, BasicReturnEventArgs args)
        {
            if (args.BasicProperties!=null)
            {
                // A returned publish is reported as a new pooled message built from the returned
                // data and the original MessageId, through notRoutingOk rather than SendResult.
                var msg = MessagePool.GetMessage(args.BasicProperties.MessageId);
                
                msg.noAck = true;
                msg.body = args.Body;
                msg.channel = (IModel)model;
                msg.exchange = args.Exchange;
                msg.routingkey = args.RoutingKey;
                msg.userData = args.BasicProperties.Headers;
                notRoutingOk?.Invoke(msg);
            }
            else
            {
                Debug.Debug.Error("怎么可能BasicProperties 不存在");
            }
            Debug.Debug.Error("消息被撤回,ReplyText:"
                + args.Exchange
                + "," + args.RoutingKey
                + "," + args.ReplyText
                + ",ReplyCode:" + args.ReplyCode 
                + ",body:" + System.Text.Encoding.UTF8.GetString(args.Body));
        }
        #endregion
        #region 操作相关
        /// <summary>
        /// 声明交换机
        /// </summary>
        public void DeclareExchange(ExchangeInfo[] infos)
        {
            if (infos == null)
            {
                return;
            }
            int len = infos.Length;
            for (int i = 0; i < len; i++)
            {
                var exchange = infos[i];
                IDictionary<string, object> arguments = new Dictionary<string, object>();
                // alternate-exchange is set only when a name is given; messages this exchange
                // cannot route then go to that exchange.
                if (!string.IsNullOrEmpty(exchange.alternate_exchange))
                {
                    arguments.Add("alternate-exchange", exchange.alternate_exchange);
                }
                //declare前删除,存在才会删除
                if (exchange.delExists)
                {
                    // Deletion runs on its own short-lived channel. Without it, redeclaring an
                    // existing exchange with different settings would be refused by the broker.
                    DelExchange(exchange.name);
                }
                //创建或者声明交换机(存在且参数一致)
                lock (lockobj)
                {
                    // lockobj serializes all use of the producer, because one channel is shared by
                    // every calling thread.
                    producer.ExchangeDeclare(exchange.name, exchange.type, exchange.durable,
                    exchange.autodelete, arguments);
                }
            }
        }

        /// <summary>
        /// 声明队列(主动生成的队列名称系统负责<生产者)
        /// </summary>
        public QueueDeclareOk DeclareQueue()
        {
            QueueDeclareOk info = null;
            lock (lockobj)
            {
                try
                {
                    // The parameterless QueueDeclare asks the broker for a server-named,
                    // exclusive, auto-deleting queue; any failure returns null.
                    info = producer.QueueDeclare();
                }
                catch
                {
                    return null;
                }
            }
            return info;
        }

        /// <summary>
        /// 声明队列
        /// </summary>
        public void DeclareQueue(QueueInfo[] infos)
        {
            if (infos == null)
            {
                return;
            }
            int len = infos.Length;
            for (int i = 0; i < len; i++)
            {
                var queue = infos[i];
                IDictionary<string, object> arguments = new Dictionary<string, object>();
                if(!string.IsNullOrEmpty(queue.x_dead_letter_exchange))
                {
                    arguments.Add("x-dead-letter-exchange", queue.x_dead_letter_exchange);
                }
                if (!string.IsNullOrEmpty(queue.x_dead_routing_key))
                {
                    arguments.Add("x-dead-letter-routing-key", queue.x_dead_routing_key);
                }
                // Numeric arguments are sent only when positive and string ones only when
                // non-empty, so zero or empty leaves the broker default.
                if(queue.x_expires>0)
                {
                    arguments.Add("x-expires", queue.x_expires);
                }
                if(queue.x_max_length>0)
                {
                    arguments.Add("x-max-length", queue.x_max_length);
                }
                if(queue.x_max_length_bytes>0)
                {
                    arguments.Add("x-max-length-bytes", queue.x_max_length_bytes);
                }
                if(queue.x_max_priority>0)
                {
                    arguments.Add("x-max-priority", queue.x_max_priority);
                }
                if(queue.x_message_ttl>0)
                {
                    arguments.Add("x-message-ttl", queue.x_message_ttl);
                }
                if (!string.IsNullOrEmpty(queue.x_overflow))
                {
                    arguments.Add("x-overflow", queue.x_overflow);
                }
                if(!string.IsNullOrEmpty(queue.x_queue_mode))
                {
                    arguments.Add("x-queue-mode", queue.x_queue_mode);
                }
                //declare前删除,存在才会删除
                if (queue.delExists)
                {
                    // Uses the same delete-then-declare order as exchanges, so changed arguments
                    // take effect instead of being rejected.
                    DelQueue(queue.name);
                }
                lock (lockobj)
                {
                    producer.QueueDeclare(queue.name, queue.durable,
                        queue.exclusive, queue.autodelete,
                        arguments);
                    //清队列
                    if (queue.startClear)
                    {
                        // Purging right after declaring, inside the same lock, empties whatever
                        // the queue already held.
                        producer.QueuePurge(queue.name);
                    }
                }
                
            }
        }

        /// <summary>
        /// 使绑定
        /// </summary>
        public void Bind(BindInfo[] infos)
        {
            if (infos == null)
            {
                return;
            }
            int len = infos.Length;
            for(int i=0;i<len;i++)
            {
                var bind = infos[i];
                // Only "queue" and "exchange" are accepted. Any other value throws, and bindings
                // earlier in the array stay applied.
                switch (bind.bindType)
                {
                    case "queue":
                        lock (lockobj)
                        {
                            // Arguments go destination first: QueueBind(queue, exchange, key) and
                            // ExchangeBind(destination, source, key).
                            producer.QueueBind(bind.destination, bind.source, bind.routingkey);
                        }
                        break;
                    case "exchange":
                        lock (lockobj)
                        {
                            producer.ExchangeBind(bind.destination, bind.source, bind.routingkey);
                        }
                        break;
                    default:
                        throw new ArgumentException("BindType value is not queue/exchange");
                }
            }
        }

        /// <summary>
        /// 获取队列信息
        /// </summary>
        public QueueDeclareOk GetQueueInfo(string name)
        {
            try
            {
                using IModel model = connection.CreateModel();
                // A passive declare fails when the queue is missing, and a failed call closes its
                // channel. A throwaway channel is therefore used instead of the producer. null
                // means the queue is missing or some other error occurred.
                return model.QueueDeclarePassive(name);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 校验交换机是否存在
        /// </summary>
        public bool ExchangeExists(string name)
        {
            try
            {
                using IModel model = connection.CreateModel();
                // Returns true only when the passive declare succeeds; a failure closes only this
                // throwaway channel.
                model.ExchangeDeclarePassive(name);
                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion
        #region Rpc
        /// <summary>
        /// 当rpc节点断线,rpc服务端每此的反馈信息都将丢失这对同步调用时,将在等待时间之后失效
        /// 获取一个Rpc客户端
        /// </summary>
        public RpcClient CreateRpcClient(ushort prefetchCount=3)
        {
            // Each RPC client opens its own connection from the stored config, so Start must have
            // set config first. The bag lets Close shut them all down.
            var client = new RpcClient(config, prefetchCount);
            rpcs.Add(client);
            return client;
        }
        #endregion
        #region 消息生产Producer
        /// <summary>
        /// 支持多线程的创建
        /// </summary>
        internal IModel CreateIModel()
        {
            // Channels made here are separate from the producer and are not tracked by this
            // manager.
            return connection.CreateModel();
        }

        /// <summary>
        /// 多线程安全
        /// 消息属性构建器(线程共用,不建议线程局部内存)
        /// </summary>
        public IBasicProperties GetBasicProperties()
        {
            try
            {
                IBasicProperties ip = null;
                lock (lockobj)
                {
                    // Recreates the producer if a shutdown cleared it. null is returned when that
                    // fails or any error occurs.
                    if(producer==null)
                    {
                        CreateProducer();
                    }
                    if (producer == null)
                    {
                        ip = null;
                    }
                    else
                    {
                        ip = producer.CreateBasicProperties();

                    }
                }
                return ip;
            }
            catch(Exception ex)
            {
                Debug.Debug.Error("获取消息属性出错:" + ex);
                return null;
            }
            
        }

        /// <summary>
        /// 异步消息发送
        /// </summary>
        public void BasicPublish(Message msg,bool isAutoFree)
        {
            // config.AsynConfirm decides whether this waits for the broker. True leaves completion
            // to the ack handlers; false blocks like BasicPublish_Result.
            BasicPublish(msg, config.AsynConfirm,isAutoFree);
        }

        /// <summary>
        /// 同步消息发送(会处理释放消息)
        /// </summary>
        /// <returns>是否服务器是否确认消息发送</returns>
        public bool BasicPublish_Result(Message msg,bool isAutoFree)
        {
            // Always synchronous: the result is the confirm from WaitForConfirms, and the callback
            // has already run when this returns.
            return BasicPublish(msg,false, isAutoFree);
        }

        /// <summary>
        /// 消息发送核心
        /// </summary>
        /// <param name="msg"></param>
        private bool BasicPublish(Message msg,bool isAsyn,bool isAutoFree)
        {
            
            //非法控制
            if (msg == null || msg.body == null || msg.body.Length == 0)
            {
                // Empty messages are rejected before isAutoFree is set, and no callback fires for
                // them.
                Debug.Debug.Error("发送数据为空!" + new System.Diagnostics.StackTrace().ToString());
                return false;
            }
            msg.isAutoFree = isAutoFree;
            bool callback = false;
            bool ackStatus = false;
            try
            {
                lock (lockobj)
                {
                    //信道出现不能解决的问题,释放信道
                    //单信道多线程不安全需要加锁
                    if(producer==null)
                    {
                        CreateProducer();
                    }
                    if (producer == null)
                    {
                        callback = true;
                        msg.success = false;
                    }
                    else
                    {
                        msg.channel = producer;
                        msg.noAck = true;
                        // The next publish sequence number becomes the delivery tag that the
                        // broker's confirm will carry, which is how acks find the message in
                        // waitAck.
                        msg.deliveryTag = producer.NextPublishSeqNo;
                        if (msg.propertis == null)
                        {
                            msg.propertis = producer.CreateBasicProperties();
                        }
                        // MessageId and headers are copied into the properties, so returns and
                        // consumers can rebuild the message's identity from them.
                        msg.propertis.MessageId = msg.id;
                        msg.propertis.Headers = msg.userData;
                        //确认可能在BasicPublish返回前到达,先登记等待确认的消息
                        if (isAsyn) waitAck.GetOrAdd(msg.deliveryTag, msg);
                        //注册试消息是否在无消费者时返回
                        producer.BasicPublish(msg.exchange, msg.routingkey, msg.mandatory, msg.propertis, msg.body);
                        //开启了是否确认发送 &&要求程序方式确认
                        //三种情况:1.确认发送,程序不确认.2.确认发送,程序确认;3.不确认发送,程序不确认
                        if (!isAsyn) 
                        {
                            // WaitForConfirms blocks while holding lockobj until the broker
                            // confirms outstanding publishes, so publishes from other threads wait
                            // meanwhile. false means at least one was nacked.
                            msg.success = producer.WaitForConfirms();
                            ackStatus = msg.success;
                            if(!msg.success)
                            {
                                Console.WriteLine(msg.success);
                            }
                            callback = true;
                        }
                        else if(producer.IsClosed && waitAck.TryRemove(msg.deliveryTag, out _))
                        {
                            // If the channel closed during the send and the tag is still pending,
                            // the failure is reported here. If ModelShutdown already removed the
                            // tag, that path reported it instead.
                            callback = true;
                            msg.success = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.Debug.Warning("发送消息失败:" + ex.ToString() + Environment.NewLine + msg.ToString());
                // Removing the pending entry keeps a later ack or shutdown from reporting this
                // message a second time.
                waitAck.TryRemove(msg.deliveryTag, out _);
                callback = true;
                msg.success = false;
            }
            // Callbacks run after lockobj is released, so a slow handler does not hold up other
            // publishers.
            if (callback)
            {
                if (msg.SendResult != null)
                {
                    msg.SendResult(msg);
                }
                else
                {
                    SendResult?.Invoke(msg);
                }
                if (msg.isAutoFree)
                {
                    MessagePool.PutMessage(ref msg);
                }
                
            }
            // Only a synchronous, confirmed publish returns true. Asynchronous sends always return
            // false here and report their outcome through the callbacks.
            return ackStatus;
        }
        #endregion
        #region 删除操作

        /// <summary>
        /// 删除队列
        /// </summary>
        /// <param name="queue"></param>
        /// <param name="ifUnused"></param>
        /// <param name="ifEmpty"></param>
        /// <returns></returns>
        public uint DelQueue(string queue,bool ifUnused=false,bool ifEmpty=false)
        {
            using IModel channel = connection.CreateModel();
            uint ret = 0;
            try
            {
                ret = channel.QueueDelete(queue, ifUnused, ifEmpty);
                // QueueDelete returns the number of messages deleted, so adding one separates
                // success from failure. A queue holding 3 messages gives 4, an empty one gives 1,
                // and an exception leaves 0.
                ret++;//成功时ret>0,失败时ret=0
            }
            catch(Exception ex)
            {
                Debug.Debug.Warning("删除队列异常:" + ex.ToString());
            }
            return ret;
        }

        /// <summary>
        /// 删除交换机
        /// </summary>
        public bool DelExchange(string exchange, bool ifUnused = false)
        {
            using IModel channel = connection.CreateModel();
            try
            {
                // Runs on its own short-lived channel; the method returns false only when this
                // call throws.
                channel.ExchangeDelete(exchange, ifUnused);
            }
            catch (Exception ex)
            {
                Debug.Debug.Warning("删除交换机异常:" + ex.ToString());
                return false;
            }
            return true;
        }
        #endregion
        #region 消息接收Receive

        /// <summary>
        /// 获取消息(无Ack模式)
        /// 多线程操作不安全,若为安全队列才可在多线程异步使用
        /// </summary>
        public Message GetMessage(string queue,bool noAck=true)
        {
            //初始化信行
            lock (lockobj)
            {
                // infoChannel is created under lockobj, so two threads cannot both create it.
                if(infoChannel==null)
                {
                    CreateInfoChannel();
                }
                if (infoChannel == null)
                {
                    return null;
                }
            }
            // Copying the field means the lock and the get below use the same channel even if a
            // shutdown clears infoChannel meanwhile. Locking on that channel lets only one
            // BasicGet run at a time.
            var channel = infoChannel;
            Message msg = null;
            //独占消息
            lock (channel)
            {
                try
                {
                    // BasicGet returns null when the queue is empty, and the method then returns
                    // null. With noAck false, the caller must ack using msg.channel and
                    // msg.deliveryTag.
                    BasicGetResult info = channel.BasicGet(queue, noAck);
                    if (info != null)
                    {
                        string msgid = null;
                        IDictionary<string, object> userdata = null;
                        if (info.BasicProperties == null)
                        {
                            Debug.Debug.Error("这个消息竟然没有属性!");
                        }
                        else
                        {
                            msgid = info.BasicProperties.MessageId;
                            userdata = info.BasicProperties.Headers;
                        }
                        msg = MessagePool.GetMessage(msgid);
                        msg.noAck = noAck;
                        msg.exchange = info.Exchange;
                        msg.routingkey = info.RoutingKey;
                        msg.propertis = info.BasicProperties;
                        msg.body = info.Body;
                        msg.deliveryTag = info.DeliveryTag;
                        msg.channel = channel;
                        msg.redelivered = info.Redelivered;
                        // MessageCount is the number of messages still in the queue after this
                        // one.
                        msg.messageCount = info.MessageCount;
                        msg.userData = userdata;
                    }
                }
                catch (Exception ex)
                {
                    Debug.Debug.Error("获取消息出错:" + ex);
                    return null;
                }
                
            }
            return msg;
        }
        public void AddConsumer(Consumer consumer)
        {
            // Each consumer gets its own channel, stored on the consumer so the receiver can ack
            // on it and RemoveConsumer can cancel it.
            var channel = connection.CreateModel();
            consumer.channel = channel;
            if(string.IsNullOrEmpty(consumer.consumertag))
            {
                consumer.consumertag = Guid.NewGuid().ToString();
            }
            // The tag the broker confirms replaces the stored one; a GUID is supplied first when
            // none was given.
            consumer.consumertag= channel.BasicConsume(consumer.queue,consumer.noAck,consumer.consumertag
                ,consumer.noLoacl,consumer.exclusive,consumer.arguments,new BasicConsumer(consumer));
            if(consumer.prefetchCount>0)
            {
                // The prefetch limit is set only when positive.
                channel.BasicQos(0, consumer.prefetchCount, true);
            }
        }
        #region 内部消费者类
        private class BasicConsumer:DefaultBasicConsumer
        {
            public Consumer consumer;
            public BasicConsumer(Consumer consumer)
            {
                this.consumer = consumer;
            }
            public override void HandleBasicCancel(string consumerTag)
            {
                base.HandleBasicCancel(consumerTag);
            }

            public override void HandleBasicConsumeOk(string consumerTag)
            {
                base.HandleBasicConsumeOk(consumerTag);
            }

            public override void HandleBasicCancelOk(string consumerTag)
            {
                base.HandleBasicCancelOk(consumerTag);
            }

            public override void HandleBasicDeliver(string consumerTag, ulong deliveryTag, bool redelivered, string exchange, string routingKey, IBasicProperties properties, byte[] body)
            {
                // Wraps each delivery in a pooled Message that carries the consumer's channel, so
                // the receiver can ack it. A missing properties object leaves the id and headers
                // null.
                string msgid=null;
                IDictionary<string, object> userdata=null;
                if (properties == null)
                {
                    Debug.Debug.Error("消费者接收消息异常,没有收到消息id");
                }
                else
                {
                    msgid = properties.MessageId;
                    userdata = properties.Headers;
                }
                var msg = MessagePool.GetMessage(msgid);
                msg.exchange = exchange;
                msg.routingkey = routingKey;
                msg.noAck = consumer.noAck;
                msg.propertis = properties;
                msg.redelivered = redelivered;
                msg.deliveryTag = deliveryTag;
                msg.channel = consumer.channel;
                msg.body = body;
                msg.userData = userdata;
                // When Receive is null the delivery is dropped silently.
                consumer.Receive?.Invoke(msg);
            }

            public override void HandleModelShutdown(object model, ShutdownEventArgs reason)
            {
                base.HandleModelShutdown(model, reason);
            }
        }
        #endregion
        /// <summary>
        /// 未使用返回
        /// </summary>
        public void RemoveConsumer(Consumer consumer)
        {
            if(consumer==null)
            {
                return;
            }
            if(consumer.channel==null || consumer.channel.IsClosed)
            {
                return;
            }
            // Cancels by the tag stored in AddConsumer. A null consumer or a missing or closed
            // channel returns without doing anything.
            consumer.channel.BasicCancel(consumer.consumertag);
        }
        #endregion
        /// <summary>
        /// 关闭管理包括信道和链接等所有相关连接
        /// </summary>
        public void Close()
        {
            if(connection!=null)
            {
                // Disposing the connection also closes every channel opened on it, including the
                // producer, the info channel and consumer channels.
                connection.Dispose();
                connection = null;
            }
            //rpc客户端随着管理端的关闭而关闭
            foreach(var rpc in rpcs)
            {
                // RPC clients hold their own connections, so they are closed separately.
                rpc.Close();
            }
        }
    }
}

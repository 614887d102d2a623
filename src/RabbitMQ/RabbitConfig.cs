/*
 * Plain configuration objects for a RabbitMQ connection: credentials and address, the
 * publisher-confirm switch, and arrays describing the exchanges, queues and bindings to declare.
 * They hold only defaults and contain no logic. The x_ fields of QueueInfo mirror the standard
 * queue arguments with the same hyphenated names.
 */
namespace JalvaDor.RabbitMQ
{
    public class RabbitConfig
    {
        public string username;
        public string password;
        public string host = "127.0.0.1";
        /// <summary>
        /// 5672 is the standard AMQP port without TLS.
        /// </summary>
        public int port = 5672;
        public string vhost;

        //是否使用发布确认模式
        public bool AsynConfirm = true;
        //根据配置注册交换器。
        public ExchangeInfo[] exchanges;
        //根据配置进行声明队列。
        public QueueInfo[] queues;
        //根据配置进行交换器及队列间的关系。
        public BindInfo[] binds;
    }

    //定义交换器信息。
    public class ExchangeInfo
    {
        public string name = string.Empty;
        /// <summary>
        /// RabbitMQ exchange types include direct, fanout, topic and headers.
        /// </summary>
        public string type = "direct";//交换器类型。
        public bool durable = true;
        public bool autodelete = false;
        /// <summary>
        /// Null means none; otherwise this is the exchange that receives messages this exchange
        /// cannot route.
        /// </summary>
        public string alternate_exchange = null;
        public bool delExists = false;//是否删除已存在的
    }

    //定义消息队列信息。
    public class QueueInfo
    {
        /// <summary>
        /// No default, so each queue entry must set its own name.
        /// </summary>
        public string name;
        public bool durable = false;//队列持久化设置。
        public bool exclusive = false;//队列是否排他性
        public bool autodelete = false;//队列是否自动删除
        public bool startClear = false;//是否启动时清除消息队列。
        public bool delExists = false;//是否删除存在的队列

        /// <summary>
        /// 队列消息的过期时间（x-message-ttl），单位是毫秒
        /// </summary>
        public int x_message_ttl;

        /// <summary>
        /// 队列自动删除时间（x-expires）：队列在指定时间内未被访问就会被删除
        /// </summary>
        public int x_expires;

        /// <summary>
        /// 队列最大消息数量（x-max-length）
        /// </summary>
        public int x_max_length;

        /// <summary>
        /// 队列最大消息字节数（x-max-length-bytes）
        /// </summary>
        public int x_max_length_bytes;

        /// <summary>
        /// 队列消息溢出策略（x-overflow）
        /// </summary>
        public string x_overflow;

        /// <summary>
        /// 死信交换器（x-dead-letter-exchange）：过期、被拒绝或队列溢出的消息会被发送到这里设定的交换器
        /// </summary>
        public string x_dead_letter_exchange;

        /// <summary>
        /// 死信消息重新路由使用的 routing-key
        /// </summary>
        public string x_dead_routing_key;

        /// <summary>
        /// 队列消息最大优先级（x-max-priority）
        /// </summary>
        public int x_max_priority;

        /// <summary>
        /// 队列消息模式（x-queue-mode），如 lazy
        /// </summary>
        public string x_queue_mode;
    }

    //交换器与队列绑定映射信息。
    public class BindInfo
    {
        /// <summary>
        /// In a binding, source is the exchange and destination is a queue or exchange, as chosen
        /// by bindType.
        /// </summary>
        public string destination;
        public string source;
        public string routingkey;
        public string bindType = "queue"; //exchange和queue
    }

}

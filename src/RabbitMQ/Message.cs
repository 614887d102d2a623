/*
 * Holds one message in either direction: publish fields (exchange, routing key, mandatory flag,
 * body, properties) and delivery fields (tag, redelivered, count, channel). Every accessor checks
 * isFree and throws once the instance is back in MessagePool, so an old reference cannot read or
 * write a recycled object. Ack and NAck settle the delivery on the channel it arrived on. Clear
 * wipes references before pooling, and Clone makes a shallow copy.
 */
using RabbitMQ.Client;
using System;
using System.Collections.Generic;
using System.Text;

namespace JalvaDor.RabbitMQ
{
    public class Message
    {
        /// <summary>
        /// 发送结果
        /// </summary>
        public MessageHandle SendResult;
        public DateTime logTime;
        /// <summary>
        /// Set by MessagePool and not guarded like the properties, which is what lets the pool
        /// revive a freed instance.
        /// </summary>
        internal bool isFree;
        /// <summary>
        /// Returns a new Exception on each access rather than sharing one instance.
        /// </summary>
        private static Exception ex
        {
            get
            {
                return new Exception("引用已释放的对象!");
            }
        }

        private string m_exchange;
        private string m_routingkey;
        private bool m_mandatory;
        private string m_bodystr;
        private IBasicProperties m_properties;
        private ulong m_deliveryTag;
        private string m_id;
        private bool m_success;
        private bool m_isAutoFree;
        private IDictionary<string, object> m_userData;
        private IModel m_channel;
        private bool m_noAck;
        private bool m_redelivered;
        private uint m_messageCount;

        public string exchange
        {
            get { if (isFree) throw ex; return m_exchange; }
            set { if (isFree) throw ex; m_exchange = value; }
        }
        public string routingkey
        {
            get { if (isFree) throw ex; return m_routingkey; }
            set { if (isFree) throw ex; m_routingkey = value; }
        }
        public bool mandatory
        {
            get { if (isFree) throw ex; return m_mandatory; }
            set { if (isFree) throw ex; m_mandatory = value; }
        }
        /// <summary>
        /// Not stored: each get encodes bodystr to a fresh UTF-8 array, and set decodes the bytes
        /// into bodystr (Encoding.GetString rejects a null array).
        /// </summary>
        public byte[] body
        {
            get { if (isFree) throw ex; return bodystr == null ? null : Encoding.UTF8.GetBytes(bodystr); }
            set { if (isFree) throw ex; bodystr = Encoding.UTF8.GetString(value); }
        }
        public string bodystr
        {
            get { if (isFree) throw ex; return m_bodystr; }
            set { if (isFree) throw ex; m_bodystr = value; }
        }
        public IBasicProperties propertis
        {
            get { if (isFree) throw ex; return m_properties; }
            set { if (isFree) throw ex; m_properties = value; }
        }
        /// <summary>
        /// Channel-scoped tag used by Ack and NAck; it only has meaning on the channel the message
        /// was received on.
        /// </summary>
        public ulong deliveryTag
        {
            get { if (isFree) throw ex; return m_deliveryTag; }
            internal set { if (isFree) throw ex; m_deliveryTag = value; }
        }
        public string id
        {
            get { if (isFree) throw ex; return m_id; }
            internal set { if (isFree) throw ex; m_id = value; }
        }
        public bool success
        {
            get { if (isFree) throw ex; return m_success; }
            internal set { if (isFree) throw ex; m_success = value; }
        }
        public bool isAutoFree
        {
            get { if (isFree) throw ex; return m_isAutoFree; }
            internal set { if (isFree) throw ex; m_isAutoFree = value; }
        }
        public IDictionary<string, object> userData
        {
            get
            {
                if (isFree) throw ex; return m_userData;
            }
            set
            {
                if (isFree) throw ex; m_userData = value;
            }
        }
        /// <summary>
        /// Ack and NAck lock on this object, so any other code that locks the same channel is
        /// serialized with them.
        /// </summary>
        internal IModel channel
        {
            get { if (isFree) throw ex; return m_channel; }
            set { if (isFree) throw ex; m_channel = value; }
        }
        public bool noAck
        {
            get { if (isFree) throw ex; return m_noAck; }
            internal set { if (isFree) throw ex; m_noAck = value; }
        }
        public bool redelivered
        {
            get { if (isFree) throw ex; return m_redelivered; }
            internal set { if (isFree) throw ex; m_redelivered = value; }
        }
        public uint messageCount
        {
            get { if (isFree) throw ex; return m_messageCount; }
            internal set { if (isFree) throw ex; m_messageCount = value; }
        }

        /// <summary>
        /// Returns false without throwing when there is no channel or BasicAck fails, and logs the
        /// failure. With multiple set, the broker acknowledges every unacknowledged delivery on the
        /// channel up to and including deliveryTag.
        /// </summary>
        public bool Ack(bool multiple = false)
        {
            if (isFree) throw ex;
            if (channel == null)
                return false;
            lock (channel)
            {
                try
                {
                    channel.BasicAck(deliveryTag, multiple);
                }
                catch (Exception ex)
                {
                    Debug.Debug.Error("确认消息出错:" + ex.ToString());
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Same shape as Ack. With requeue false the broker drops the message, or dead-letters it
        /// if the queue has a dead-letter exchange; with true it goes back on the queue.
        /// </summary>
        public bool NAck(bool multiple = false, bool requeue = false)
        {
            if (isFree) throw ex;
            if (channel == null)
                return false;
            lock (channel)
            {
                try
                {
                    channel.BasicNack(deliveryTag, multiple, requeue);
                }
                catch (Exception ex)
                {
                    Debug.Debug.Error("拒绝消息出错:" + ex.ToString());
                    return false;
                }
            }
            return true;
        }
        long m_createTime;
        /// <summary>
        /// Set by MessagePool.GetMessage from Debug.Debug.timevalue when the message is handed out.
        /// </summary>
        internal long createTime
        {
            get { if (isFree) throw ex; return m_createTime; }
            set { if (isFree) throw ex;  m_createTime=value; }
        }
        /// <summary>
        /// Internal, so code outside the assembly gets instances through MessagePool.GetMessage.
        /// </summary>
        internal Message() { }

        /// <summary>
        /// Lists only the routing, tag, success and body fields; properties and userData are left
        /// out.
        /// </summary>
        public override string ToString()
        {
            if (isFree) throw ex;
            StringBuilder str = new StringBuilder();
            str.AppendLine("exchange:" + exchange);
            str.AppendLine("routingkey:" + routingkey);
            str.AppendLine("mandatory:" + mandatory);
            str.AppendLine("deliveryTag:" + deliveryTag);
            str.AppendLine("success:" + success);
            str.AppendLine("body:" + bodystr);
            return str.ToString();
        }

        /// <summary>
        /// Shallow copy: properties, userData, channel and SendResult are shared references, and
        /// logTime is not copied.
        /// </summary>
        public Message Clone()
        {
            return new Message()
            {
                isFree= isFree,
                exchange = exchange,
                routingkey = routingkey,
                mandatory = mandatory,
                bodystr = bodystr,
                propertis = propertis,
                deliveryTag = deliveryTag,
                id = id,
                success = success,
                isAutoFree = isAutoFree,
                userData = userData,
                SendResult=SendResult,
                channel = channel,
                noAck = noAck,
                redelivered = redelivered,
                messageCount = messageCount,
                createTime=createTime
            };
        }

        /// <summary>
        /// Resets flags and drops references before pooling. deliveryTag, id, mandatory,
        /// redelivered, messageCount, createTime and logTime keep their values. It must run while
        /// isFree is false, because every setter it calls is guarded.
        /// </summary>
        public void Clear()
        {
            success = false;
            noAck = false;
            isAutoFree = false;
            SendResult = null;
            exchange = null;
            routingkey = null;
            bodystr = null;
            propertis = null;
            userData = null;
            channel = null;
        }
    }
}

/*
 * Holds the settings for one queue subscription (queue, prefetch, ack mode, local and exclusive
 * flags, arguments), plus its channel, consumer tag and Receive handler.
 */
using RabbitMQ.Client;
using System.Collections.Generic;

namespace JalvaDor.RabbitMQ
{
    public class Consumer
    {
        public string queue;
        public ushort prefetchCount = 0;
        public bool noAck = true;
        public bool noLoacl = false;
        public bool exclusive = false;
        public IDictionary<string, object> arguments = null;
        internal IModel channel;
        public string consumertag
        {
            get;
            internal set;
        }
        public MessageHandle Receive;
    }
}

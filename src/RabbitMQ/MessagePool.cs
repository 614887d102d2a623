/*
 * Recycles Message objects through one process-wide ConcurrentQueue. GetMessage reuses a queued
 * instance or creates one, marks it live and stamps its id and createTime. PutMessage clears the
 * message, marks it freed and enqueues it.
 */
using System;
using System.Collections.Concurrent;

namespace JalvaDor.RabbitMQ
{
    public class MessagePool
    {
        static MessagePool instance;
        static MessagePool()
        {
            instance = new MessagePool();
        }
        readonly ConcurrentQueue<Message> msgs = new ConcurrentQueue<Message>();
        MessagePool()
        {}
        public static Message GetMessage(string msgid=null)
        {
            if (msgid == null)
                msgid = Guid.NewGuid().ToString();
            Message msg = null;
            if(!instance.msgs.TryDequeue(out msg))
            {
                msg = new Message();
            }
            // Must come before the id and createTime setters, which throw on a dequeued,
            // still-freed instance.
            msg.isFree = false;
            msg.id = msgid;
            msg.createTime = Debug.Debug.timevalue;
            return msg;
        }

        /// <summary>
        /// Nulls the caller's variable through ref. Passing an already-freed message through
        /// another reference throws from Clear before it is enqueued.
        /// </summary>
        public static void PutMessage(ref Message msg)
        {
            if (msg == null) return;
            msg.Clear();
            msg.isFree = true;
            instance.msgs.Enqueue(msg);
            msg = null;
        }
    }
}

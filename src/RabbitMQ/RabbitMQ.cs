/*
 * Callback signature for handlers that each receive one Message.
 */

namespace JalvaDor.RabbitMQ
{
    public delegate void MessageHandle(Message msg);
}

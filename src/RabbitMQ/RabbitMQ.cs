/*
 * Callback signature for handlers that each receive one Message.
 */
using System.Data.Common;
using System.Security.Cryptography;

namespace JalvaDor.RabbitMQ
{
    public delegate void MessageHandle(Message msg);
}

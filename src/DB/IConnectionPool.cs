/*
 * Pool contract that adds a connection string and the concurrent queue holding pooled items.
 */
using JalvaDor.Model;
using System.Collections.Concurrent;

namespace JalvaDor.DB
{
    public interface IConnectionPool<T> : IPool<T>
    {
        string connecStr { get; }
        ConcurrentQueue<T> conns { get; }
    }
}

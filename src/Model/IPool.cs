/*
 * Generic pool contract: TakeOut hands out an item, taking optional arguments, and PutInto gives
 * one back.
 */
namespace JalvaDor.Model
{
    public interface IPool<T>
    {
        int capSize { get; }
        int surviveCountSize { get; }
        int capCount { get; }
        int surviveCount { get; }
        T TakeOut(params object[] pms);
        void PutInto(T data);
    }
}

/*
 * Database contracts for the parameter and command wrappers: a command holder, a single-parameter
 * holder and the operations an ISqlEx implementation offers.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace JalvaDor.DB
{
    /// <summary>
    /// Pairs a command of type T with its database name. exception records a failure, and
    /// isException is true once it is set.
    /// </summary>
    public interface IProdureParameter<T> : IDisposable
    {
        string dbName { get; }
        T command { get; }
        Exception exception { get; set; }
        bool isException { get; }
    }

    public interface ISqlAloneParameter<T>
    {
        string paramname { get; }
        object paramvalue { get; }
        T type { get; }
        int valueLength { get; }
    }

    /// <summary>
    /// T is the pooled connection type that GetConnection returns, K is the command wrapped by
    /// IProdureParameter, M is the parameter type enum, and N is the item type of the parameter
    /// lists for ExecuteSql and Select. The shown SQL Server classes use SqlCommand for K and
    /// SqlDbType for M.
    /// </summary>
    public interface ISqlEx<T, K, M, N>
    {
        IConnectionPool<T> connPool { get; }
        T GetConnection(string dbbase);
        IProdureParameter<K> BeginProcedure(string dbbase, string procedure);
        void AddParam(IProdureParameter<K> spp, string paramName, object value, M type, ParameterDirection pd = ParameterDirection.Input);
        Dictionary<string, object> SubProcedure(IProdureParameter<K> spp, DataSet ds = null, int againCount = -1);

        int ExecuteSql(string dbbase, string sql, IEnumerable<N> sqlparams = null, DataSet ds = null, int againCount = -1);
        DataTable Select(string dbbase, string table, string[] column = null, string where = null, int count = 0, int againCount = -1, IEnumerable<N> sqlparams = null);
        int Execute(K cmd, string dbname, DataSet ds = null, int againCount = -1);
        /// <summary>
        /// A transaction is begun here, filled with TransactionAddSql on the returned holder and
        /// finished by SubTransaction, in the same way BeginProcedure, AddParam and SubProcedure
        /// handle a procedure.
        /// </summary>
        IProdureParameter<K> BeginTransaction(string dbbase);
        void TransactionAddSql(IProdureParameter<K> spp, string sql, List<ISqlAloneParameter<M>> sqlparams = null);

        bool SubTransaction(IProdureParameter<K> spp);
    }
    public enum MethodType
    {
        Procedure,
        Function
    }
}

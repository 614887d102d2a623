using System.Collections.Generic;
using System.Data;

namespace JalvaDor.DB
{
    /// <summary>
    /// sql数据库接口
    /// </summary>
    /// <typeparam name="T">数据库链接</typeparam>
    /// <typeparam name="K">命令行</typeparam>
    /// <typeparam name="M">参数类型</typeparam>
    /// <typeparam name="N">sql的类型</typeparam>
    public abstract class SqlEx<T, K, M, N> : ISqlEx<T, K, M, N>
    {
        /// <summary>
        /// 链接对象池
        /// </summary>
        public abstract IConnectionPool<T> connPool { get; }
        /// <summary>
        /// 获取数据库链接
        /// </summary>
        /// <param name="dbbase">数据库名称</param>
        public abstract T GetConnection(string dbbase);
        /// <summary>
        /// 开启存储过程事务
        /// </summary>
        /// <param name="dbbase">数据库名称</param>
        /// <param name="procedure">存储过程名称</param>
        public abstract IProdureParameter<K> BeginProcedure(string dbbase, string procedure);
        /// <summary>
        /// 添加存储过程参数
        /// </summary>
        /// <param name="spp">参数类</param>
        /// <param name="paramName">参数名称</param>
        /// <param name="value">参数值</param>
        /// <param name="type">参数类型</param>
        /// <param name="pd">输入类型</param>
        public abstract void AddParam(IProdureParameter<K> spp, string paramName, object value, M type, ParameterDirection pd = ParameterDirection.Input);
        /// <summary>
        /// 执行存储过程
        /// </summary>
        /// <param name="spp">参数类</param>
        /// <param name="ds">含返回的表类型</param>
        /// <param name="againCount">重试次数</param>
        public abstract Dictionary<string, object> SubProcedure(IProdureParameter<K> spp, DataSet ds = null, int againCount = -1);
        /// <summary>
        /// sql执行错误重试次数
        /// </summary>
        public int errorTryAgainCount { protected set; get; }
        /// <summary>
        /// sql执行错误重试时间递增值
        /// </summary>
        public int errorAgainTimeInc { protected set; get; }
        /// <summary>
        /// sql执行错误重试时间
        /// </summary>
        public int errorAgainTime { protected set; get; }
        /// <summary>
        /// 执行sql语句
        /// </summary> 
        /// <param name="sql">接口sql语句</param>
        /// <param name="sqlparams">存储过程参数</param>
        /// <param name="ds">返回表</param>
        /// <param name="againCount">重试次数</param>
        public abstract int ExecuteSql(string dbbase, string sql,
            IEnumerable<N> sqlparams = null, DataSet ds = null, int againCount = -1);
        /// <summary>
        /// 查询语句
        /// </summary>
        /// <param name="dbbase">数据库名称</param>
        /// <param name="table">表名称</param>
        /// <param name="column">列名称</param>
        /// <param name="where">条件</param>
        /// <param name="count">最大数量</param>
        /// <param name="againCount">重试次数</param>
        public abstract DataTable Select(string dbbase, string table, string[] column = null, string where = null, int count = 0, int againCount = -1
            , IEnumerable<N> sqlparams = null);
        /// <summary>
        /// 执行sql
        /// </summary>
        /// <param name="cmd">命令行</param>
        /// <param name="dbname">数据库名称</param>
        /// <param name="ds">返回表</param>
        /// <param name="againCount">重试次数</param>
        public abstract int Execute(K cmd, string dbname, DataSet ds = null, int againCount = -1);
        /// <summary>
        /// 开启事务
        /// </summary>
        /// <param name="dbbase">数据库</param>
        public abstract IProdureParameter<K> BeginTransaction(string dbbase);
        /// <summary>
        /// 事务:添加sql命令
        /// </summary>
        /// <param name="spp">开启事务时的返回值</param>
        /// <param name="sql">sql命令</param>
        /// <param name="sqlparams">sql参数数组</param>
        public abstract void TransactionAddSql(IProdureParameter<K> spp, string sql, List<ISqlAloneParameter<M>> sqlparams = null);
        /// <summary>
        /// 提交事务
        /// </summary>
        /// <param name="spp">开启事务时的返回值</param>
        public abstract bool SubTransaction(IProdureParameter<K> spp);
    }
}

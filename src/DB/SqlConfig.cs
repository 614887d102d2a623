/*
 * Settings shared by both database classes: the server login and options for MySQL, the version
 * for the SQLite connection string, retry timing, and pool limits.
 */
namespace JalvaDor.DB
{
    public class SqlConfig
    {
        /// <summary>
        /// The default of five retries allows up to six attempts per command.
        /// </summary>
        private int errorTryAgainCount_ = 5;
        public string name { get; set; }
        public string host { get; set; }
        public int port { get; set; }
        public string username { get; set; }

        public string pwd { get; set; }

        public string verison { get; set; }
        public string sslMode = "None"; 
        public bool AllowUserVariables { get; set; }
        public int errorTryAgainCount
        {
            get
            {
                return errorTryAgainCount_;
            }
            set
            {
                errorTryAgainCount_ = value;
            }
        }           //执行错误时重试次数
        public int errorAgainTimeInc { get; set; }  //执行错误每次递加的时长
        /// <summary>
        /// Used as milliseconds by Thread.Sleep in Execute.
        /// </summary>
        private int _errorAgainTime = 100;           //执行错误再次执行的时长
        public int errorAgainTime
        {
            get { return _errorAgainTime; }
            set { _errorAgainTime = value; }
        }

        /// <summary>
        /// The most idle connections the pool keeps; 0 keeps every returned connection.
        /// </summary>
        private int _cacheCount = 10;
        public int cacheCount { get { return _cacheCount; } set { _cacheCount = value; } }
        /// <summary>
        /// The most connections alive at once, idle or lent out; the default of 0 means no limit.
        /// </summary>
        private int _surviveCountSize;
        public int surviveCountSize { get { return _surviveCountSize; } set { _surviveCountSize = value; } }
    }
}

/*
 * Timer settings: interval and runTime are public fields, and isRuning can be set only from inside
 * this assembly.
 */
namespace JalvaDor.DB
{
    public class SqlTimer
    {
        public bool isRuning { get; internal set; }
        public int interval;
        public long runTime;
        public void Start() 
        {
            isRuning = true;
        }

        public void Stop() 
        {
            isRuning = false;
        }
    }
}

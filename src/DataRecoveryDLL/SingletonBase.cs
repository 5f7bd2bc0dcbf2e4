/*
 * Lazily creates one shared ScanManager, checking for it before and after taking a process-wide
 * Mutex.
 */
using System.Threading;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace DataRecoveryDLL
{ 
    public class SingletonBase
    {
        // Static Fields
        protected static Mutex mutex = new Mutex();
        protected static ScanManager _instance;

        public static ScanManager Instance()
        {
            if (_instance == null)
            {
                // The second check under the mutex stops two threads that both saw null from
                // creating two instances.
                SingletonBase.mutex.WaitOne();
                try
                {
                    if (_instance == null)
                    {
                        _instance = new ScanManager();
                    }
                }
                finally
                {
                    SingletonBase.mutex.ReleaseMutex();
                }
            }
            return SingletonBase._instance;
        }

        protected SingletonBase()
        {
        }
    }
}

/*
 * Buffers cycle status messages from any thread in one shared queue and hands them out in batches.
 * PushMsg appends under a lock. PopMsg drains, in arrival order, as many messages as the queue
 * held when it was counted.
 */
using System.Collections.Generic;

namespace BelteVik.Control.Helper.Common
{
    /// <summary>
    /// Send cycle 's cycle status
    /// </summary>
    public class CycleStatusHelper
    {
        private static volatile CycleStatusHelper _Instance;
        private static object _thisLock = new object();
        private static object _lock = new object();

        public static CycleStatusHelper Get
        {
            get
            {
                // The outer check skips the lock once the instance exists; the inner check stops
                // two threads that both saw null from each creating one.
                if (_Instance == null)
                {
                    lock (_thisLock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new CycleStatusHelper();
                        }
                    }
                }
                return _Instance;
            }
        }
        Queue<string> _cycleStatusInfo = new Queue<string>();
        
        public void PushMsg(string msg)
        {
            lock (_lock)
            {
                _cycleStatusInfo.Enqueue(msg);
            }
            
        }

        public bool PopMsg(out string[] msgs)
        {
            // An empty queue returns false with msgs set to null, not an empty array.
            if (_cycleStatusInfo.Count == 0)
            {
                msgs = null;
                return false;
            }
            var num = _cycleStatusInfo.Count;
            msgs = new string[_cycleStatusInfo.Count];
            lock (_lock)
            {
                for (int i = 0; i < num; i++)
                {
                    msgs[i] = _cycleStatusInfo.Dequeue();
                }
            }
            
            return true;
        }
    }
}

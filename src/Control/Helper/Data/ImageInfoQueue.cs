using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using BelteVik.Helper.Common.Utils;

namespace BelteVik.Control.Helper.Data
{
    public class ImageInfoQueue
    {
        /// <summary>
        /// Get description
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            var s = new System.Text.StringBuilder();
            // Enumerating a ConcurrentQueue works on a snapshot, so items added during the loop
            // are not listed.
            foreach (var item in _queue)
            {
                s.AppendLine(item.ToString());
            }
            return s.ToString();
        }
        private ConcurrentQueue<ImageInfo> _queue = new ConcurrentQueue<ImageInfo>();
        private int _lostCnt = 0;

        public void AddInfo(ImageInfo info)
        {
            _queue.Enqueue(info);         
        }
        /// <summary>
        /// Returns null when the queue is empty.
        /// </summary>
        public ImageInfo GetInfo()
        {
            ImageInfo info = null;
            _queue.TryDequeue(out info);
            return info;
        }
        /// <summary>
        /// Peek the top object in queue
        /// </summary>
        /// <returns></returns>
        public ImageInfo Peek()
        {
            ImageInfo info = null;
            _queue.TryPeek(out info);
            return info;
        }
        /// <summary>
        /// Get top object in the queue and dequeue it
        /// </summary>
        /// <returns></returns>
        public bool Dequeue()
        {
            ImageInfo info = null;
            return _queue.TryDequeue(out info);
        }
        /// <summary>
        /// Clear queue
        /// </summary>
        public void Clear()
        {
            // Producers may keep adding during the loop. It ends only when it finds the queue
            // empty.
            while (!IsEmpty)
            {
                ImageInfo info = null;
                _queue.TryDequeue(out info);
                
            }
        }
        /// <summary>
        /// Wait for acquire all stored data within 10 seconds
        /// </summary>
        public void WaitforEmpty()
        {
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            // This spins without sleeping, so another thread has to drain the queue or the wait
            // always reaches the timeout.
            while (!IsEmpty)
            {
                if (stopWatch.ElapsedMilliseconds > 10000)
                {
                    // After 10000 ms the remaining items are discarded. LostCnt rises by one per
                    // timeout, not per item.
                    Clear();
                    _lostCnt++;
                    break;
                }
            }
        }
        public void ResetLostCnt()
        {
            _lostCnt = 0;
        }
        /// <summary>
        /// Is queue empty
        /// </summary>
        public bool IsEmpty
        {
            get { return _queue.IsEmpty; }
        }

        public int LostCnt { get { return _lostCnt; } }

        /// <summary>
        /// Get queue count
        /// </summary>
        /// <returns></returns>
        public int Count()
        {
            return _queue.Count();
        }
    }

}

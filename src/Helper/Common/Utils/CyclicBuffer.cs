/*
 * Holds a fixed ring of preallocated T items that producers fill by copy and consumers drain by
 * copy, so no item is allocated after construction. Add copies into the write slot and overwrites
 * the oldest unread item when the ring is full. TryGet copies the read slot into one shared cache
 * object and returns that object. Add, TryGet and Reset all run under a single lock, and the
 * overwrite, high-load and low-load events are raised while that lock is held.
 */
using System;
using System.Collections.Generic;

namespace BelteVik.Helper.Common.Utils
{
    public class CyclicBuffer<T> where T: class, IPreAlloction<T>, new()
    {
        private readonly int _capacity;
        private T[] _buffer;
        /// <summary>
        /// True for a slot holding an unread item; TryGet uses it to detect an empty buffer, and
        /// Add uses it to detect a full one.
        /// </summary>
        private bool[] _usedFlags;
        private int _writePos;
        private int _readPos;
        private int _usedCount;
        private int _peak;
        private bool _isHighUsed;
        /// <summary>
        /// Every successful TryGet returns this same object, so its contents change on the next
        /// TryGet and callers must copy whatever they keep.
        /// </summary>
        private T _cache;
        private object _bufferLock = new object();
        /// <summary>
        /// With the default 0.9 and a capacity of 10, high load is reached at 9 unread items.
        /// </summary>
        private double _HighLoadRatio = 0.9;

        public delegate void BufferHighLoadEventHandle();
        public delegate void BufferLowLoadEventHandle();
        public delegate void BufferOverwriteEventHandle();

        public CyclicBuffer(int capacity, int size)
        {
            _capacity = capacity;
            _buffer = new T[_capacity];
            _usedFlags = new bool[_capacity];
            for (int i = 0; i < _capacity; i++)
            {
                _buffer[i] = new T();
                _buffer[i].PreAllocate(size);
            }
            _cache = new T();
            _cache.PreAllocate(size);
            Reset();
        }

        public int Capacity { get { return _capacity; } }
        public int UsedCount { get { return _usedCount; } }
        public int Peak { get { return _peak; } }
        public bool IsHighUsed { get { return _isHighUsed; } }
        public double HighLoadRatio { get { return _HighLoadRatio; } set { _HighLoadRatio = value; } }

        public event BufferOverwriteEventHandle OnBufferOverwrite;
        public event BufferHighLoadEventHandle OnBufferHighLoad;
        public event BufferLowLoadEventHandle OnBufferLowLoad;

        /// <summary>
        /// Marks every slot unread and zeroes the positions, count and peak, while the item
        /// contents stay allocated for reuse.
        /// </summary>
        public void Reset()
        {
            lock (_bufferLock)
            {
                _readPos = 0;
                _writePos = 0;
                _usedCount = 0;
                _peak = 0;
                _isHighUsed = false;
                for (int i = 0; i < _capacity; i++)
                {
                    _usedFlags[i] = false;
                }
            }
        }

        public void Add(T data)
        {
            lock (_bufferLock)
            {
                // When the write position reaches an unread slot, the oldest unread item is
                // overwritten and no longer counted, and reading goes on from the next one. The
                // event fires before the copy.
                if (_usedFlags[_writePos])
                {
                    if (OnBufferOverwrite != null)
                    {
                        OnBufferOverwrite();
                    }
                    // Example with capacity 3: after three Adds, writePos is back at 0 and equals
                    // readPos. The fourth Add overwrites slot 0, moves readPos to 1 and leaves the
                    // count at 3.
                    _usedCount--;
                    NextPos(ref _readPos);
                }
                data.CopyTo(_buffer[_writePos]);
                _usedFlags[_writePos] = true;
                NextPos(ref _writePos);
                _usedCount++;
                if (_usedCount > _peak)
                {
                    _peak = UsedCount;
                }
                // The event fires on each Add at or above the threshold, not only the first, while
                // low load is reported only once the buffer drains to zero.
                if (_usedCount >= Capacity * HighLoadRatio)
                {
                    _isHighUsed = true;
                    if (OnBufferHighLoad != null)
                    {
                        OnBufferHighLoad();
                    }
                }
            }
        }

        public bool TryGet(out T data)
        {
            lock (_bufferLock)
            {
                if (!_usedFlags[_readPos])
                {
                    data = null;
                    return false;
                }
                _buffer[_readPos].CopyTo(_cache);
                _usedFlags[_readPos] = false;
                NextPos(ref _readPos);
                _usedCount--;
                if ((_isHighUsed == true) && (_usedCount == 0))
                {
                    _isHighUsed = false;
                    if (OnBufferLowLoad != null)
                    {
                        OnBufferLowLoad();
                    }
                }
                data = _cache;
                return true;
            }
        }

        /// <summary>
        /// Wraps at Capacity; with capacity 4, position 3 advances to 0.
        /// </summary>
        private void NextPos(ref int curPos)
        {
            if (++curPos >= Capacity)
            {
                curPos -= Capacity;
            }
        }
    }
}

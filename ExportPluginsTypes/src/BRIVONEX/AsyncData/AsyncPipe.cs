using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections;

namespace BRIVONEX.AsyncData
{
    /// <summary>
    /// Pipe for interchanges between processes
    /// </summary>
    /// <typeparam name="PipeType">Transfered data type</typeparam>
    public class AsyncPipe<PipeType> : IEnumerable<PipeType>
    {
        /// <summary>
        /// The queue object doubles as the lock for every access, so the events only change under
        /// it.
        /// </summary>
        private Queue<PipeType> Data = new Queue<PipeType>();
        /// <summary>
        /// Signalled while items are queued; readers recheck the count under the lock because
        /// another reader may have taken the item first.
        /// </summary>
        private ManualResetEvent DataPresent = new ManualResetEvent(false);
        /// <summary>
        /// Starts signalled because a new pipe is empty.
        /// </summary>
        private ManualResetEvent DataClear = new ManualResetEvent(true);

        /// <summary>
        /// -1 means no limit; it is only read when Overflow is true.
        /// </summary>
        private int MaxQueueLength = -1;
        private bool Overflow = false;

        /// <summary>
        /// Initialize a new async pipe with a infinit buffer
        /// </summary>
        public AsyncPipe()
        {
            MaxQueueLength = -1;
            Overflow = false;

        }

        /// <summary>
        /// Initialize a new async pipe with a limited buffer
        /// </summary>
        /// <param name="MaxLength">Buffer max length</param>
        public AsyncPipe(int MaxLength)
        {
            // Zero or a negative size would leave no room for any item, so the limit must be at
            // least 1.
            if (!(MaxLength > 0)) throw new NoSenseZeroBufferError();
            Overflow = true;
            MaxQueueLength = MaxLength;
        }

        private void SetHasData()
        {
            DataPresent.Set();
            DataClear.Reset();
        }
        private void SetNoData()
        {
            DataPresent.Reset();
            DataClear.Set();
        }

        /// <summary>
        /// Send elemet to pipe
        /// </summary>
        /// <param name="pipe">Pipe</param>
        /// <param name="element">Element to send</param>
        public static AsyncPipe<PipeType> operator +(AsyncPipe<PipeType> pipe, PipeType element)
        {
            pipe.Push(element);
            return pipe;
        }

        /// <summary>
        /// Send array to pipe
        /// </summary>
        /// <param name="pipe">Pipe</param>
        /// <param name="elements">Array of element to send</param>
        public static AsyncPipe<PipeType> operator +(AsyncPipe<PipeType> pipe, IEnumerable<PipeType> elements)
        {
            pipe.PushArray(elements);
            return pipe;
        }

        /// <summary>
        /// Send element to pipe
        /// </summary>
        /// <param name="element">Element to send</param>
        public void Push(PipeType element)
        {
            // Null items are dropped without notice.
            if (element == null) return;
            lock (Data)
            {
                // With a limit of 3 and 3 items queued, the oldest is discarded before the new one
                // is added.
                if (Overflow && Data.Count >= MaxQueueLength)
                    Data.Dequeue();
                Data.Enqueue(element);
                SetHasData();
            }
        }

        /// <summary>
        /// Send array to pipe
        /// </summary>
        /// <param name="elements">Array of element to send</param>
        public void PushArray(IEnumerable<PipeType> elements)
        {
            // This checks for emptiness on a separate enumerator, so the sequence is enumerated
            // twice and must give the same items both times. The probe is disposed, so a
            // sequence that holds a resource, such as lines read from a file, releases it.
            using (var probe = elements.GetEnumerator())
                if (!probe.MoveNext()) return;
            lock (Data)
            {
                bool hasData = false;
                foreach (PipeType element in elements)
                {
                    hasData = true;
                    if (Overflow && Data.Count >= MaxQueueLength)
                        Data.Dequeue();
                    Data.Enqueue(element);
                }
                // Guards against a sequence that was empty on its second pass after the first
                // check.
                if (hasData)
                    SetHasData();
            }
        }

        /// <summary>
        /// Clear awaiting elements in pipe
        /// </summary>
        public void Clear()
        {
            lock (Data)
            {
                // An empty queue is left alone, so its events are not touched.
                if (Data.Count > 0)
                {
                    Data.Clear();
                    SetNoData();
                }
            }
        }

        /// <summary>
        /// Get next element in pipe queue. If no element is in queue, function is suspended until an element is present
        /// </summary>
        /// <returns>Next element in queue</returns>
        public PipeType Pop()
        {
            while (true)
            {
                DataPresent.WaitOne();
                lock (Data)
                {
                    if (Data.Count > 0)
                    {
                        PipeType value = Data.Dequeue();
                        // Only the reader that takes the last item resets DataPresent, so other
                        // waiting readers keep blocking until the next push.
                        if (Data.Count == 0)
                            SetNoData();
                        return value;
                    }
                }
            }
        }

        /// <summary>
        /// Get all elements in pipe, restart pipe if already in wait
        /// </summary>
        /// <returns>Array of getted elements</returns>
        public PipeType[] PopAll()
        {
            while (true)
            {
                DataPresent.WaitOne();
                lock (Data)
                {
                    if (Data.Count > 0)
                    {
                        // The lock is held throughout, so no push can slip in between resetting
                        // the events and clearing the queue.
                        SetNoData();
                        PipeType[] result = Data.ToArray();
                        Data.Clear();
                        return result;

                    }
                }
            }
        }

        /// <summary>
        /// Get all elements in pipe, return empty pipe if pipe is waiting for elements
        /// </summary>
        /// <returns>Array of getted elements</returns>
        public PipeType[] TryPopAll()
        {
            lock (Data)
            {
                // Never blocks; on an empty queue it returns an empty array and sets the cleared
                // state anyway.
                SetNoData();
                PipeType[] result = Data.ToArray();
                Data.Clear();
                return result;
            }
        }

        /// <summary>
        /// Transform awaiting elements to array 
        /// </summary>
        /// <returns>Array of awaiting elements</returns>
        /// <remarks>Waiting sending elements not in array</remarks>
        public PipeType[] ToArray()
        {
            lock (Data)
            {
                return Data.ToArray();
            }
        }

        /// <summary>
        /// Suspend thread until pipe is cleared
        /// </summary>
        public void WaitForClear()
        {
            DataClear.WaitOne();
        }

        /// <summary>
        /// Count of awaiting elements
        /// </summary>
        public int Count
        {
            get
            {
                lock (Data)
                {
                    return Data.Count;
                }
            }
        }

        #region IEnumerable<PipeType> Membres

        /// <summary>
        /// Enumerator for infinit pipe
        /// </summary>
        /// <remarks>Do not pass in foreach, it will wait while pipe is empty</remarks>
        public IEnumerator<PipeType> GetEnumerator()
        {
            return new PipeEnumerator(this);
        }

        #endregion

        #region IEnumerable Membres

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
        /// <summary>
        /// Endless enumerator: MoveNext always returns true and blocks on Pop, so a foreach only
        /// ends by break or exception.
        /// </summary>
        private class PipeEnumerator : IEnumerator<PipeType>
        {
            private AsyncPipe<PipeType> pipe;
            private PipeType current;
            public PipeEnumerator(AsyncPipe<PipeType> pipe)
            {
                this.pipe = pipe;
            }
            #region IEnumerator<PipeType> Membres

            public PipeType Current
            {
                get { return current; }
            }

            #endregion

            #region IDisposable Membres

            public void Dispose()
            {

            }

            #endregion

            #region IEnumerator Membres

            object System.Collections.IEnumerator.Current
            {
                get { return current; }
            }

            public bool MoveNext()
            {
                current = pipe.Pop();
                return true;
            }

            /// <summary>
            /// Reset is not supported; items already popped cannot be read again.
            /// </summary>
            public void Reset()
            {
                throw new NotImplementedException();
            }

            #endregion

        }
    }
}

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
    /// <remarks>Attention : There is no way to know if registered data is processed. Use it with care</remarks>
    public class AsyncProcessablePipe<PipeType> : IEnumerable<PipeType>
    {
        /// <summary>
        /// The queue object doubles as the lock for every access to the queue and to the process
        /// counter, so all event changes happen under it.
        /// </summary>
        private Queue<PipeType> Data = new Queue<PipeType>();
        /// <summary>
        /// Signalled while the queue holds items; readers block on it, then recheck the count under
        /// the lock because another reader may have emptied the queue in between.
        /// </summary>
        private ManualResetEvent DataPresent = new ManualResetEvent(false);
        /// <summary>
        /// Starts signalled because a new pipe is empty.
        /// </summary>
        private ManualResetEvent DataClear = new ManualResetEvent(true);
        /// <summary>
        /// Signalled only when no item is queued and every taken item has been reported as
        /// processed.
        /// </summary>
        private ManualResetEvent DataProcessed = new ManualResetEvent(true);

        private int ProcessCount = 0;
        /// <summary>
        /// Setting the counter also drives DataProcessed, so it must only be assigned under the
        /// lock to keep the counter and the event in step.
        /// </summary>
        private int waitProcessItems
        {
            get
            {
                return ProcessCount;
            }
            set
            {
                ProcessCount = value;
                // Nothing stops the counter from going below zero, for example after an extra
                // ProcessedOne call, and a negative count keeps DataProcessed reset. An item still
                // queued is not processed either, so the count alone does not set it.
                if (ProcessCount == 0 && Data.Count == 0)
                    DataProcessed.Set();
                else
                    DataProcessed.Reset();
            }
        }

        /// <summary>
        /// -1 means no limit; it is only read when Overflow is true.
        /// </summary>
        private int MaxQueueLength = -1;
        private bool Overflow = false;

        /// <summary>
        /// Initialize a new async pipe with a infinit buffer
        /// </summary>
        public AsyncProcessablePipe()
        {
            MaxQueueLength = -1;
            Overflow = false;

        }

        /// <summary>
        /// Initialize a new async pipe with a limited buffer
        /// </summary>
        /// <param name="MaxLength">Buffer max length</param>
        public AsyncProcessablePipe(int MaxLength)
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
            // A new item is not processed yet, so WaitForProcessed must block again even if the
            // counter is zero.
            DataProcessed.Reset();
        }
        private void SetNoData()
        {
            DataPresent.Reset();
            // DataProcessed is not set here; it waits for the counter to reach zero through
            // waitProcessItems.
            DataClear.Set();
        }

        /// <summary>
        /// Send elemet to pipe
        /// </summary>
        /// <param name="pipe">Pipe</param>
        /// <param name="element">Element to send</param>
        public static AsyncProcessablePipe<PipeType> operator +(AsyncProcessablePipe<PipeType> pipe, PipeType element)
        {
            pipe.Push(element);
            return pipe;
        }

        /// <summary>
        /// Send array to pipe
        /// </summary>
        /// <param name="pipe">Pipe</param>
        /// <param name="elements">Array of element to send</param>
        public static AsyncProcessablePipe<PipeType> operator +(AsyncProcessablePipe<PipeType> pipe, IEnumerable<PipeType> elements)
        {
            pipe.PushArray(elements);
            return pipe;
        }
        /// <summary>
        /// Clear awaiting elements in pipe. Already processed elements are not cleared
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
                    // Cleared items are never processed, so with none taken out the pipe counts
                    // as processed again.
                    if (waitProcessItems == 0)
                        DataProcessed.Set();
                }
            }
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
                // With a limit of 3 and 3 items queued, the oldest is discarded, so the count
                // stays 3 and that item is never popped.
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
        /// Get next element in pipe queue. If no element is in queue, function is suspended until an element is present
        /// </summary>
        /// <returns>Next element in queue</returns>
        /// <remarks>Dont forget to call ProcessedOne after this function's result is processed</remarks>
        public PipeType Pop()
        {
            while (true)
            {
                DataPresent.WaitOne();
                lock (Data)
                {
                    if (Data.Count > 0)
                    {
                        // The counter is raised before the item leaves the queue, so DataProcessed
                        // cannot be signalled while this item is still out.
                        waitProcessItems++;
                        // The count is checked before Dequeue, so 1 here means the queue becomes
                        // empty.
                        if (Data.Count == 1)
                            SetNoData();
                        return Data.Dequeue();
                    }
                }
            }
        }

        /// <summary>
        /// Get all elements in pipe, restart pipe if already in wait
        /// </summary>
        /// <returns>Array of getted elements</returns>
        /// <remarks>Dont forget to call ProcessedOne after this function's result is processed</remarks>
        public PipeType[] PopAll()
        {
            while (true)
            {
                DataPresent.WaitOne();
                lock (Data)
                {
                    if (Data.Count > 0)
                    {
                        // The events are reset before the copy, but nothing can push between the
                        // two steps because the lock is held.
                        SetNoData();
                        PipeType[] result = Data.ToArray();
                        Data.Clear();
                        // Each returned item adds one to the counter, so 5 items need 5
                        // ProcessedOne calls or one ProcessedAll.
                        waitProcessItems += result.Length;
                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// Get all elements in pipe, return empty pipe if pipe is waiting for elements
        /// </summary>
        /// <returns>Array of getted elements</returns>
        /// <remarks>Dont forget to call ProcessedOne after this function's result is processed</remarks>
        public PipeType[] TryPopAll()
        {
            lock (Data)
            {
                // Never blocks; on an empty queue it returns an empty array and sets the cleared
                // state anyway.
                SetNoData();
                PipeType[] result = Data.ToArray();
                Data.Clear();
                waitProcessItems += result.Length;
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
        /// Inform pipe that a processable object get by Pop is processed
        /// </summary>
        public void ProcessedOne()
        {
            lock (Data)
                waitProcessItems -= 1;
        }

        /// <summary>
        /// Inform pipe that all data getted by PopAll are processed
        /// </summary>
        public void ProcessedAll()
        {
            // Resets the counter to zero whatever the count was, which also clears items taken by
            // other readers.
            lock (Data)
                waitProcessItems = 0;
        }

        /// <summary>
        /// Suspend thread until pipe is cleared
        /// </summary>
        public void WaitForClear()
        {
            DataClear.WaitOne();
        }

        /// <summary>
        /// Suspend thread until pipe is cleared and all the process has send their response by ProcessedOne or ProcessedAll
        /// </summary>
        public void WaitForProcessed()
        {
            DataProcessed.WaitOne();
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
        /// Endless enumerator: MoveNext always returns true and blocks on Pop, so a foreach over
        /// the pipe only ends by break or exception.
        /// </summary>
        private class PipeEnumerator : IEnumerator<PipeType>
        {
            private AsyncProcessablePipe<PipeType> pipe;
            private PipeType current;
            public PipeEnumerator(AsyncProcessablePipe<PipeType> pipe)
            {
                this.pipe = pipe;
            }
            private bool HasCurrent = false;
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
                // The item returned by the previous MoveNext is reported as processed when the
                // next one is requested, so the last item is not reported when enumeration stops.
                if (HasCurrent)
                    pipe.ProcessedOne();
                HasCurrent = true;
                current = pipe.Pop();
                return true;
            }

            public void Reset()
            {
                throw new NotImplementedException();
            }

            #endregion

        }
    }
}

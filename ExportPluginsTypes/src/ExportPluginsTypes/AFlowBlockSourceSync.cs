/*
 * A flow block with one input and two outputs that looks up a value for each incoming read, keyed
 * by a string taken from the read. A subclass supplies ReceiveVal to fetch the value and FillVal
 * to store it into the read, and sets GetIndexFromRead, usually through CalcIndex. Reads whose
 * value was found go to output 1 with the value filled in, and reads for which ReceiveVal fails go
 * to output 0. The caching mode picks which of three handlers InPortsFill installs on input 0.
 * Each handler processes a whole batch under rootlock and then calls FlushSend once.
 */
using System;
using System.Collections.Generic;

namespace ExportPluginsTypes
{
    public abstract class AFlowBlockSourceSync : AFlowBlock
    {
        /// <summary>
        /// Values keyed by index; cacheTime records when each value was fetched and is read only in
        /// Timeout mode.
        /// </summary>
        protected Dictionary<string, object> cache = new Dictionary<string, object>();
        protected Dictionary<string, DateTime> cacheTime = new Dictionary<string, DateTime>();

        protected enum CacheType { Forever, Never, Timeout };

        /// <summary>
        /// Must be set before the first batch arrives; FillVal is called only for reads sent to
        /// output 1.
        /// </summary>
        protected Func<TagReadInfo, string> GetIndexFromRead;
        protected Action<TagReadInfo, object> FillVal;
        protected CacheType cachetype = CacheType.Forever;
        /// <summary>
        /// Setting the mode rebuilds the input dictionary and empties both caches; InPorts becomes
        /// a new dictionary, so one already returned by InPortsGet keeps the old handler.
        /// </summary>
        protected CacheType caching
        {
            get
            {
                return cachetype;
            }
            set
            {
                cachetype = value;
                lock (rootlock)
                {
                    InPortsFill();
                }
            }
        }
        /// <summary>
        /// Age limit, in seconds, for entries in Timeout mode.
        /// </summary>
        protected int cacheseconds = 60;
       
        protected abstract bool ReceiveVal(string index, out object val);

        public override int InCount()
        {
            return 1;
        }

        public override int OutCount()
        {
            return 2;
        }

        public override void InPortsFill()
        {
            base.InPortsFill();            
            // The caches are reset here, so every rebuild of the ports starts empty.
            cache = new Dictionary<string, object>();
            cacheTime = new Dictionary<string, DateTime>();
            switch (cachetype)
            {
                case CacheType.Forever: InPorts[0] = InWithForeverCache; break;
                case CacheType.Never: InPorts[0] = InWithNeverCache; break;
                case CacheType.Timeout: InPorts[0] = InWithTimedCache; break;
            }            
        }

        protected virtual void InWithForeverCache(List<TagReadInfo> reads)
        {
            lock (rootlock)
            {
                foreach (var rd in reads)
                {
                    var index = GetIndexFromRead(rd);
                    // A cache hit skips ReceiveVal; it is sent only when output 1 is wired and
                    // never goes to output 0.
                    if (cache.ContainsKey(index))
                    {
                        if (IsMapOut[1]) { FillVal(rd, cache[index]); SendToOut(1, rd); }                        
                        continue;
                    }                    
                    object val;
                    // Failures are not cached, so the same index is fetched again on its next
                    // read.
                    if (!ReceiveVal(index, out val))
                    {
                        if (IsMapOut[0]) SendToOut(0, rd);
                        continue;
                    }
                    cache[index] = val;
                    if (IsMapOut[1])    {FillVal(rd, val); SendToOut(1, rd);}                    
                }
                FlushSend();
            }
        }

        protected virtual void InWithNeverCache(List<TagReadInfo> reads)
        {            
            lock (rootlock)
            {
                foreach (var rd in reads)
                {                    
                    var index = GetIndexFromRead(rd);                    
                    object val;                    
                    if (!ReceiveVal(index, out val))
                    {
                        if (IsMapOut[0]) SendToOut(0, rd);
                        continue;
                    }
                    if (IsMapOut[1])    {FillVal(rd, val); SendToOut(1, rd);}                    
                }
                FlushSend();
            }
        }

        protected virtual void InWithTimedCache(List<TagReadInfo> reads)
        {
            lock (rootlock)
            {
                var now = DateTime.Now;
                foreach (var rd in reads)
                {
                    var index = GetIndexFromRead(rd);                    
                    if (cache.ContainsKey(index))
                    {
                        // A cached index is dropped without a fetch when output 1 is unwired.
                        if (!IsMapOut[1])
                            continue;
                        var diff = now - cacheTime[index];
                        // With cacheseconds at 60, an entry fetched 30 s ago is reused and one
                        // fetched 90 s ago is fetched again; entries a day old or more are always
                        // refetched, whatever cacheseconds is.
                        if (diff.TotalDays < 1 && diff.TotalSeconds < cacheseconds)
                        {
                            FillVal(rd, cache[index]);
                            SendToOut(1, rd);
                            continue;
                        }
                    }
                    object val;
                    if (!ReceiveVal(index, out val))
                    {
                        if (IsMapOut[0]) SendToOut(0, rd);
                        continue;
                    }
                    cache[index] = val;
                    // The timestamp is taken at the start of the batch and is shared by every read
                    // in it.
                    cacheTime[index] = now;
                    if (IsMapOut[1]) { FillVal(rd, val); SendToOut(1, rd); }
                }
                FlushSend();
            }
        }

        protected virtual void CalcIndex(string indexby, string indexbyparam)
        {
            // An unrecognised indexby leaves GetIndexFromRead as it was.
            switch (indexby)
            {
                case "EPC": GetIndexFromRead = (rd) => rd.Epc; break;
                case "TID": GetIndexFromRead = (rd) => rd.Tid; break;
                // Block 3 with antenna port 2 gives "3:2", so the same port number on different
                // readers gets distinct keys.
                case "Antenna": GetIndexFromRead = (rd) => rd.reader.BlockId() + ":" + rd.AntennaPort; break;
                case "ReaderIndex": GetIndexFromRead = (rd) => rd.reader.BlockId() + ""; break;
                case "StrParam":
                case "SrcStr":
                    // A read without the named parameter yields "", so all such reads share one
                    // cache entry; each source dictionary is locked while it is read.
                    GetIndexFromRead = (rd) => { lock (rd.stringSource) { if (rd.stringSource.ContainsKey(indexbyparam)) return rd.stringSource[indexbyparam]; return ""; } }; break;
                case "IntParam": 
                case "SrcInt": 
                    GetIndexFromRead = (rd) => { lock (rd.intSource) { if (rd.intSource.ContainsKey(indexbyparam)) { var t = rd.intSource[indexbyparam]; return t + ""; } return ""; } }; break;
                case "BoolParam":
                case "SrcBool":
                    GetIndexFromRead = (rd) => { lock (rd.boolSource) { if (rd.boolSource.ContainsKey(indexbyparam)) { bool t = rd.boolSource[indexbyparam]; return t + ""; } return ""; } }; break;
                case "ObjParam":
                case "SrcObj":
                    GetIndexFromRead = (rd) => { lock (rd.objectSource) { if (rd.objectSource.ContainsKey(indexbyparam)) return rd.objectSource[indexbyparam].ToString(); return ""; } }; break;
            }
        }
    }
}

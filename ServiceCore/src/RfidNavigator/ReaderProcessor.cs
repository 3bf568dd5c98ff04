/*
 * Builds RFID reader objects from the "Readers" settings array, using plugin factories looked up
 * by PluginName, and keeps each reader and its settings under its block id. The constructor only
 * creates and initialises readers. StartAll launches a background loop that repeatedly reconnects
 * enabled readers and stops disabled ones. StopAll ends that loop, and the loop then stops every
 * reader. Methods that touch one reader lock allreaders first and then the reader; the loop locks
 * only the reader, and Add, Remove, Enable and Disable also update CoreService.eventsflow.
 */
using BRIVONEX.Settings;
using ExportPluginsTypes;
using ServiceCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RfidNavigator
{
    class ReaderProcessor
    {
        /// <summary>
        /// Both maps are keyed by block id and guarded together by locking allreaders; allsettings
        /// holds the SubSettings that each reader was initialised with.
        /// </summary>
        public Dictionary<int, IRfidPortalReader> allreaders = new Dictionary<int, IRfidPortalReader>();
        public Dictionary<int, ISettingsHolder> allsettings = new Dictionary<int, ISettingsHolder>();
        Action<string> OnLog;

        /// <summary>
        /// RestorerStopped is true while no loop runs; StartAll clears it, StopAll sets it, and the
        /// loop reads it without a lock.
        /// </summary>
        Thread Restorer;
        bool RestorerStopped = true;


        /// <summary>
        /// Returns a copy of the keys, so the caller can iterate it without holding the lock.
        /// </summary>
        public List<int> GetReadersBlocksIDs()
        {
            lock (allreaders)
            {
                return allreaders.Keys.ToList();
            }
        }

        ISettingsHolder settings;
        /// <summary>
        /// Licence predicate called with a plugin name; a false result means no reader is created
        /// for that plugin.
        /// </summary>
        Func<string, bool> lic;
        public ReaderProcessor(ISettingsHolder settings, Action<string> OnLog, Func<string, bool> License)
        {
            this.lic = License;
            this.OnLog = OnLog;
            this.settings = settings;
            // Readers are created here but not connected; the first connect happens in the restore
            // loop after StartAll.
            CreateReaders();
        }


        void CreateReaders()
        {
            var arr = settings.GetArr("Readers");
            // readers
            lock (allreaders)
            {

                foreach (SubSettings sub in arr)
                {
                    // An entry without blockid gets -1; a later entry with the same id replaces
                    // the earlier one in both maps.
                    var blockid = sub.Get<int>("blockid", -1);
                    if (sub.Get<bool>("IsDeleted", false))
                        continue;
                    var name = sub.Get<string>("PluginName", "PluginName");

                    if (!lic(name))
                    {
                        OnLog("NotLicensed " + name);
                        continue;
                    }

                    IRfidPluginFabric fabric;
                    lock (CoreService.plugins.readersFabrics)
                    {
                        // An unknown plugin name is logged together with all known names, and that
                        // entry is skipped rather than thrown.
                        if (!CoreService.plugins.readersFabrics.ContainsKey(name))
                        {
                            OnLog("Not found " + name + " in readers\r\n" + String.Join(",", CoreService.plugins.readersFabrics.Keys));
                            continue;
                        }
                        fabric = CoreService.plugins.readersFabrics[name];
                    }
                    IRfidPortalReader reader = fabric.CreateReader(blockid);
                    reader.IsEnabled = sub.Get<bool>("IsEnabled", true);
                    // In box mode the reader gets a predicate that accepts every name; otherwise
                    // it gets the same licence check used above.
                    reader.Init(sub, Program.IsBoxMode ? ((x) => true) : lic, null);
                    // Only the local maps are filled here, while AddReader also registers the
                    // reader in CoreService.eventsflow.
                    allreaders[blockid] = reader;
                    allsettings[blockid] = sub;
                    
                }
            }
        }

        /// <summary>
        /// A duplicate block id is only logged, with no exception. The new settings entry is
        /// written and saved before the licence check and the plugin factory lookup, so an unlicensed
        /// plugin (logged "NotLicensed", no reader) or an unknown PluginName (throws) leaves the entry
        /// persisted.
        /// </summary>
        public void AddReader(int BlockId, Dictionary<string, string> newsettings)
        {
            lock (allreaders)
            {
                if (allreaders.ContainsKey(BlockId))
                {
                    OnLog("Dublicate Block ID");
                    return;
                }
            }
            var sub = settings.GetArr("Readers").AddNew();
            // Values from newsettings are written first, so blockid and IsEnabled set below
            // override any keys of the same name, e.g. "IsEnabled"="false" ends up true.
            foreach (var x in newsettings)
                sub.Set(x.Key, x.Value);
            var name = sub.Get<string>("PluginName", "PluginName");
            sub.Set("blockid", BlockId);
            sub.Set("IsEnabled", true);
            sub.Update();
            if (!lic(name))
            {
                OnLog("NotLicensed " + name);
                return;
            }
            IRfidPluginFabric fabric;
            lock (CoreService.plugins.readersFabrics)
            {
                fabric = CoreService.plugins.readersFabrics[name];
            }
            IRfidPortalReader reader = fabric.CreateReader(BlockId);
            reader.IsEnabled = true;
            reader.Init(sub, Program.IsBoxMode ? ((x) => true) : lic, null);

            // Nested lock order is allreaders, then eventsflow.allblocks.
            lock (allreaders)
            {
                allreaders[BlockId] = reader;
                allsettings[BlockId] = sub;
                lock (CoreService.eventsflow.allblocks)
                {
                    CoreService.eventsflow.allblocks[BlockId] = reader;
                    CoreService.eventsflow.allsettings[BlockId] = sub;
                }
            }
        }

        /// <summary>
        /// An unknown BlockId throws KeyNotFoundException from the dictionary indexer. The reader
        /// is stopped, new values are merged into its existing settings (other keys keep their
        /// values), saved, and the same reader object is re-initialised; nothing here starts it
        /// again.
        /// </summary>
        public void UpdateReaderConfig(int BlockId, Dictionary<string, string> newsettings)
        {
            lock (allreaders)
            {
                var rdr = allreaders[BlockId];
                lock (rdr)
                {
                    rdr.StopReader();
                    var sub = allsettings[BlockId];
                    foreach (var x in newsettings)
                        sub.Set(x.Key, x.Value);
                    sub.Update();
                    rdr.Init(sub, Program.IsBoxMode ? ((x) => true) : lic, null);
                }
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown id, unlike ReaderExecProc and GetReaderLog.
        /// </summary>
        public Dictionary<string, string> GetReaderConfig(int BlockId)
        {
            lock (allreaders)
            {
                return allsettings[BlockId].GetUnderlyingDictClone();
            }
        }

        /// <summary>
        /// An unknown id yields an empty dictionary; holding the reader's lock keeps the call from
        /// overlapping a reconnect of the same reader.
        /// </summary>
        internal Dictionary<string, string> ReaderExecProc(int BlockId, string procname, Dictionary<string, string> dictionary)
        {
            lock (allreaders)
            {
                if (!allreaders.ContainsKey(BlockId))
                    return new Dictionary<string, string>();
                var rdr = allreaders[BlockId];
                lock (rdr)
                {
                    return rdr.ExecProc(procname, dictionary);
                }
            }
        }

        /// <summary>
        /// The reader is disabled and stopped before it leaves the dictionaries, so the restore
        /// loop, which works on a snapshot, may still check it one last time but not reconnect it.
        /// </summary>
        public void RemoveReader(int BlockId)
        {
            lock (allreaders)
            {
                var rdr = allreaders[BlockId];
                lock (rdr)
                {
                    rdr.IsEnabled = false;
                    rdr.StopReader();
                    allreaders.Remove(BlockId);
                    allsettings.Remove(BlockId);
                    // The block is also removed from eventsflow while both locks are still held.
                    CoreService.eventsflow.RemoveBlockInternal(BlockId);
                }
            }
        }

        /// <summary>
        /// Stops the reader and disables its block in eventsflow; the reader stays in both maps.
        /// </summary>
        public void DisableReader(int BlockId)
        {
            lock (allreaders)
            {
                var rdr = allreaders[BlockId];
                lock (rdr)
                {
                    rdr.StopReader();
                    CoreService.eventsflow.DisableBlockInternal(BlockId);
                }
            }
        }

        public void EnableReader(int BlockId)
        {
            lock (allreaders)
            {
                // The lookup throws for an unknown id before eventsflow is touched; the reader
                // itself is not started here.
                var rdr = allreaders[BlockId];
                CoreService.eventsflow.EnableBlockInternal(BlockId);
            }
        }

        public void StartAll()
        {
            // Calling again while the loop runs does nothing.
            if (!RestorerStopped)
                return;
            OnLog("Starting readers");
            RestorerStopped = false;
            if (Restorer != null)
            {
                // A previous thread object is aborted before being replaced, and any exception
                // from Abort is ignored.
                try { Restorer.Abort(); } catch { }
            }
            Restorer = new Thread(RestoreFunction);
            // A background thread does not keep the process alive on its own.
            Restorer.IsBackground = true;
            Restorer.Start();
        }

        public void RestoreFunction()
        {
            Thread.CurrentThread.Name = "RestoreFunction";
            while (!RestorerStopped)
            {
                // Each cycle works on a snapshot, so allreaders is not locked during slow
                // reconnects, and readers added meanwhile are picked up next cycle.
                var readerslist = new List<IRfidPortalReader>();
                lock (allreaders)
                {
                    readerslist = allreaders.Values.ToList();
                }
                foreach (var reader in readerslist)
                {
                    // Checking the flag between readers lets StopAll return without waiting for
                    // every remaining reconnect.
                    if (RestorerStopped)
                        break;
                    RestoreReader(reader);                    
                }
                StoppableWait();
                OnLog(DateTime.Now + " Reader control alive");
            }
            // Runs once the flag is set, so StopAll's Join returns only after every reader is
            // stopped.
            StopAllReaders();
        }

        void StopAllReaders()
        {
            OnLog("Stopping readers");
            lock (allreaders)
            {
                foreach (var reader in allreaders.Values)
                    reader.StopReader();
            }
            OnLog("Readers Stopped");
        }

        void StoppableWait()
        {
            // Up to 15 one-second sleeps, rechecking the flag each second, so a stop request is
            // seen within about a second.
            for (int i = 0; i < 15 && !RestorerStopped; i++)
                Thread.Sleep(1000);
        }

        void RestoreReader(IRfidPortalReader rdr)
        {
            // The reader's lock keeps this check from running alongside Update, Remove, Disable or
            // ExecProc on the same reader.
            lock (rdr)
            {
                var status = rdr.Status();
                bool alive = rdr.IsAlive();
                // A disabled reader is stopped unless its status is already Stopped and is logged
                // every cycle, roughly every 15 seconds.
                if (!rdr.IsEnabled)
                {
                    if (status != RunStates.Stopped)
                        rdr.Stop();
                    OnLog("Reader " + rdr.Caption() + " disabled");
                    rdr.OnLog("Reader " + rdr.Caption() + " disabled");
                    return;
                }
                // Reconnects when either test fails, e.g. status Connected but IsAlive false still
                // reconnects.
                if ((status != RunStates.Connected) || !alive)
                {
                    OnLog("Begin reconnect Reader " + rdr.Caption());
                    rdr.ReconnectReader();
                    OnLog("End reconnect Reader");
                }
            }
        }

        void RecreateReader(int Index)
        {
            lock (allreaders)
            {
                lock (allreaders[Index])
                {
                    allreaders[Index].StopReader();
                }
            }
        }

        // остановка всех серверов
        public void StopAll()
        {
            // The loop sees the flag at its next check; Join then waits for the loop and
            // StopAllReaders to finish.
            RestorerStopped = true;
            // If StartAll never ran, Restorer is null and the NullReferenceException from Join is
            // swallowed.
            try
            {
                Restorer.Join();
            }
            catch { }
        }

        /// <summary>
        /// Returns an empty list for an unknown id instead of throwing.
        /// </summary>
        public List<string> GetReaderLog(int BlockId)
        {
            lock (allreaders)
            {
                if (!allreaders.ContainsKey(BlockId))
                    return new List<string>();
                return allreaders[BlockId].GetLogs();
            }
        }
    }
}

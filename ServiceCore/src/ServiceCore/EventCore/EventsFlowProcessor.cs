/*
 * Keeps the live event flow: block objects made by plugin factories, their settings nodes, and
 * links that wire one block's output port to another block's input port. All of these are stored
 * in the EventsFlow settings section. Construction loads the block rows, merges in the reader
 * blocks from CoreService.readers, then wires the stored links. Each change runs under the lock on
 * allblocks, edits the in-memory maps, adds or marks settings rows and calls Update to persist
 * them. Deletion is soft: rows get IsDeleted and are skipped on load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExportPluginsTypes;
using ServiceCore.Data;
using BRIVONEX.Settings;

namespace ServiceCore.EventCore {
    /// <summary>
    /// The lock on allblocks guards allblocks, allsettings and alllinks together. Methods that also
    /// need the readers lock take it second.
    /// </summary>
    class EventsFlowProcessor : IFlowBlockController {

        /// <summary>
        /// Called with a plugin name; a false result stops that plugin's blocks from being created.
        /// </summary>
        Func<string, bool> lic;
        Action<string> OnLog;
        ISettingsHolder settings;
        /// <summary>
        /// Holds both flow blocks and reader blocks, keyed by block id.
        /// </summary>
        public Dictionary<int, IFlowBlock> allblocks = new Dictionary<int, IFlowBlock>();
        public List<IFlowBlock> blocks {
            get {
                // Returns a copied list, so callers can iterate it while blocks are added or
                // removed.
                lock (allblocks) {
                    return allblocks.Values.ToList();
                }
            }
        }

        /// <summary>
        /// Takes allblocks before the readers lock, the same order used by UpdateBlockConfig and
        /// LoadEventsFlow. An unknown id throws KeyNotFoundException.
        /// </summary>
        public Dictionary<string, string> GetBlockConfig(int BlockId) {
            lock (allblocks) {
                lock (CoreService.readers.allreaders) {
                    return allsettings[BlockId].GetUnderlyingDictClone();
                }
            }
        }

        /// <summary>
        /// Settings node for each block id; for reader blocks it is the node held by
        /// CoreService.readers.
        /// </summary>
        public Dictionary<int, ISettingsHolder> allsettings = new Dictionary<int, ISettingsHolder>();
        /// <summary>
        /// Includes stored links whose ends are missing or disabled. Except and Remove rely on
        /// FlowLink equality.
        /// </summary>
        private HashSet<FlowLink> alllinks = new HashSet<FlowLink>();


        /// <summary>
        /// Loads the whole flow at once, so the plugin factories and the reader map in CoreService
        /// must already be filled.
        /// </summary>
        public EventsFlowProcessor(BRIVONEX.Settings.ISettingsHolder settings, Action<string> OnLog, Func<string,bool> License) {
            this.lic = License;
            this.OnLog = OnLog;
            this.settings = settings;
            LoadEventsFlow();
        }

        public void MainLog(string LogText) {
            OnLog(LogText);
        }


        
        public List<int> GetFlowBlockIDs() {
            lock (allblocks) {
                return allblocks.Keys.ToList();
            }
        }

        public List<FlowLink> GetFlowBlocksLinks() {
            lock (allblocks) {
                return alllinks.ToList();
            }
        }
      
        /// <summary>
        /// Applies the difference between the current and the wanted link sets. For example,
        /// current {A,B} and wanted {B,C} removes A, adds C and leaves B alone. The ToList calls
        /// take a snapshot, because RemoveLink and AddLink change alllinks.
        /// </summary>
        public void SaveFlowLinks(List<FlowLink> links) {
            lock (allblocks) {

                var flow = settings.GetSub("EventsFlow");
                var flowLines = flow.GetArr("Lines");


                foreach (var removed in alllinks.Except(links).ToList()) RemoveLink(removed, flowLines);
                foreach (var added in links.Except(alllinks).ToList()) AddLink(added, flowLines);
                
                settings.Update();
            }
        }

        /// <summary>
        /// Finds the row with the same four port fields, including soft-deleted rows, or appends a
        /// new one. Re-adding a link therefore reuses its old row. Missing fields read as -1.
        /// </summary>
        BRIVONEX.Settings.SubSettings cfgLink(FlowLink link, BRIVONEX.Settings.SettingsArray flowLines) {
            foreach (var i  in flowLines) {
                if (i.Get<int>("fromblock", -1) == link.from.block && i.Get<int>("fromout", -1) == link.from.outport &&
                    i.Get<int>("toblock", -1) == link.to.block && i.Get<int>("toin", -1) == link.to.inport) { return i; }
            }

            var row = flowLines.AddNew();
            row.Set("fromblock", link.from.block);
            row.Set("fromout", link.from.outport);
            row.Set("toblock", link.to.block);
            row.Set("toin", link.to.inport);
            return row;
        }
        /// <summary>
        /// If either block id is unknown, the method only logs, and the link is neither stored nor
        /// saved.
        /// </summary>
        void AddLink(FlowLink link, BRIVONEX.Settings.SettingsArray flowLines) {
            if (!allblocks.ContainsKey(link.from.block) || !allblocks.ContainsKey(link.to.block)) {
                OnLog("Some Block ID Not Found <" + link.from.block + " OR " + link.to.block + ">"); return;
            }

            IFlowBlock from = allblocks[link.from.block];
            IFlowBlock to = allblocks[link.to.block];

            var inPorts = to.InPortsGet();
            Console.WriteLine("Ports=" + inPorts.Count);
            Console.WriteLine("Method=" + inPorts[link.to.inport]);
            
            // As in EnableLink, a link with a disabled end is stored but wired only once both
            // ends are enabled.
            if (from.IsEnabled && to.IsEnabled)
                from.MapOutAdd(link.from.outport, 
                    link.to.block, 
                    link.to.inport,
                    inPorts[link.to.inport]  );

            // The row is written and IsDeleted cleared even when the link is not wired, so it
            // survives a restart.
            var row = cfgLink(link, flowLines);
            row.Set("IsDeleted", false);


            alllinks.Add(link);
        }
        /// <summary>
        /// An unknown id gives an empty dictionary. Both allblocks and the block itself stay locked
        /// while the procedure runs, so flow changes wait for it.
        /// </summary>
        internal Dictionary<string, string> BlockExecProc(int BlockId, string procname, Dictionary<string, string> dictionary) {
            lock (allblocks) {
                if (!allblocks.ContainsKey(BlockId))
                    return new Dictionary<string, string>();
                var _block = allblocks[BlockId];
                lock(_block) return _block.ExecProc(procname, dictionary);
            }
        }
        /// <summary>
        /// The link leaves the in-memory set and is unwired from its source block if that block
        /// still exists. Every matching row is only marked IsDeleted, never removed.
        /// </summary>
        void RemoveLink(FlowLink link, BRIVONEX.Settings.SettingsArray flowLines) {
            alllinks.Remove(link);

            if (allblocks.ContainsKey(link.from.block)) {
                allblocks[link.from.block].MapOutDel(link.from.outport,
                    link.to.block,
                    link.to.inport);
            }

            foreach (var i in flowLines) {
                if (i.Get<int>("fromblock", -1) == link.from.block && i.Get<int>("fromout", -1) == link.from.outport &&
                    i.Get<int>("toblock", -1) == link.to.block && i.Get<int>("toin", -1) == link.to.inport) {
                    i.Set("IsDeleted", true);
                }
            } 
        }
        /// <summary>
        /// Unwires the link but keeps it in alllinks and in settings, so EnableLink can wire it
        /// again later.
        /// </summary>
        void HideLink(FlowLink link) {
            if (allblocks.ContainsKey(link.from.block)) {
                allblocks[link.from.block].MapOutDel(link.from.outport,
                    link.to.block,
                    link.to.inport);
            }
        }
        /// <summary>
        /// Does nothing unless both blocks exist and both are enabled.
        /// </summary>
        void EnableLink(FlowLink link) {
            if (allblocks.ContainsKey(link.from.block) && allblocks.ContainsKey(link.to.block)) {
                IFlowBlock from = allblocks[link.from.block];
                IFlowBlock to = allblocks[link.to.block];
                if (!from.IsEnabled || !to.IsEnabled) return;
                from.MapOutAdd(link.from.outport,
                    link.to.block,
                    link.to.inport,
                    to.InPortsGet()[link.to.inport]);
            }
        }

        /// <summary>
        /// The settings row is written and Update called before the plugin factory lookup and the
        /// license check. An unknown plugin name makes the factory indexer throw. An unlicensed
        /// plugin returns after the row is saved, without registering the block.
        /// </summary>
        public void AddFlowBlock(int BlockId, Dictionary<string, string> newsettings) {
            lock (allblocks) {

                Console.WriteLine(string.Join(",", allblocks.Keys));

                // The duplicate check and the insert happen under one lock, so of two concurrent
                // adds with one id only the first passes this check.
                if (allblocks.ContainsKey(BlockId)) { OnLog("Dublicate Block ID"); return; }

                var flow = settings.GetSub("EventsFlow");
                var flowBlocks = flow.GetArr("Blocks");
                var cfgBlock = flowBlocks.AddNew();
                foreach (var kv in newsettings) cfgBlock.Set(kv.Key, kv.Value);

                // A row without PluginName uses the text "PluginName" as the factory key.
                var key = cfgBlock.Get<string>("PluginName", "PluginName");
                // Set after the copied settings, so it replaces any blockid passed in newsettings.
                cfgBlock.Set("blockid", BlockId);
                cfgBlock.Update();

                IFlowBlockPluginFabric fb;
                lock (CoreService.plugins.flowblocksFabrics)
                    fb = CoreService.plugins.flowblocksFabrics[key];
            
                IFlowBlock block = fb.CreateBlock(BlockId);

                if (!lic(key)) {
                    OnLog("NotLicensed " + key);
                    Console.WriteLine("NotLicensed " +key);
                    return;
                }

                block.Init(cfgBlock, lic, this);
                block.OnAllBlocksInited();

                allblocks[BlockId] = block;
                allsettings[BlockId] = cfgBlock;
            }


           
        }

        /// <summary>
        /// For a reader block, only the x and y entries are copied and the method returns. Both
        /// keys must be present, or the dictionary indexer throws. For a flow block, every entry is
        /// copied, and an unknown id throws.
        /// </summary>
        public void UpdateBlockConfig(int BlockId, Dictionary<string, string> newsettings) {

            lock (allblocks) {
                var readers = CoreService.readers.allreaders;
                var rset = CoreService.readers.allsettings;
                lock (readers) {
                    if (readers.ContainsKey(BlockId)) {
                        rset[BlockId].Set("x", newsettings["x"]);
                        rset[BlockId].Set("y", newsettings["y"]);
                        rset[BlockId].Update();
                        return;
                    }
                }

                IFlowBlock block = allblocks[BlockId];
                var cfgBlock = allsettings[BlockId];
                foreach (var kv in newsettings) cfgBlock.Set(kv.Key, kv.Value);
                cfgBlock.Update();

                // Init runs again so an enabled block picks up the changed settings; a disabled
                // one picks them up when EnableBlockInternal initialises it.
                if (block.IsEnabled) {
                    block.Init(cfgBlock, lic, this);
                    block.OnAllBlocksInited();
                }
            }



        }

        /// <summary>
        /// Reader blocks are left alone. The readers lock is released before RemoveBlockInternal
        /// takes allblocks.
        /// </summary>
        public void RemoveBlock(int BlockId) {
            lock (CoreService.readers.allreaders) {
                if (CoreService.readers.allreaders.ContainsKey(BlockId)) return;
            }
            RemoveBlockInternal(BlockId);
        }
        /// <summary>
        /// Like RemoveBlock, this ignores reader ids; DisableBlockInternal skips that check.
        /// </summary>
        public void DisableBlock(int BlockId) {
            lock (CoreService.readers.allreaders) {
                if (CoreService.readers.allreaders.ContainsKey(BlockId)) return;
            }
            DisableBlockInternal(BlockId);
        }
        /// <summary>
        /// Disabling an already disabled block does nothing. Links touching the block are unwired
        /// but kept, then the block is flagged and told, settings are saved, and the other enabled
        /// blocks are notified.
        /// </summary>
        public void DisableBlockInternal(int BlockId) {
            lock (allblocks) {

                var block = allblocks[BlockId];

                if (!block.IsEnabled) return;
                

                var cfgBlock = allsettings[BlockId];

                cfgBlock.Set("IsEnabled", false);

                var removed = alllinks.Where(l => l.from.block == BlockId || l.to.block == BlockId).ToList();
                foreach (var r in removed) { 
                    HideLink(r);
                }
                

                block.IsEnabled = false;
                block.OnDisable();

                settings.Update();

                var cblocks = allblocks.Values.ToList();
                // The block just disabled is not notified, because its IsEnabled is already false.
                foreach(var b in cblocks.Where(blk=>blk.IsEnabled))
                    b.OnOtherDisable(block);
            }

        }
        /// <summary>
        /// Reader ids are ignored here, as in RemoveBlock and DisableBlock.
        /// </summary>
        public void EnableBlock(int BlockId) {
            lock (CoreService.readers.allreaders) {
                if (CoreService.readers.allreaders.ContainsKey(BlockId)) return;
            }
            EnableBlockInternal(BlockId);
        }
        /// <summary>
        /// Enabling an already enabled block does nothing. The variable named removed holds every
        /// link touching this block.
        /// </summary>
        public void EnableBlockInternal(int BlockId) {
            lock (allblocks) {

                var block = allblocks[BlockId];

                if (block.IsEnabled) return;


                var cfgBlock = allsettings[BlockId];

                cfgBlock.Set("IsEnabled", true);

                var removed = alllinks.Where(l => l.from.block == BlockId || l.to.block == BlockId).ToList();
                 

                // IsEnabled must be true before EnableLink runs, because EnableLink skips links
                // with a disabled end. Links to other disabled blocks stay unwired.
                block.IsEnabled = true;
                foreach (var r in removed) EnableLink(r);


                // The block is initialised from its stored settings, including any changes
                // UpdateBlockConfig made while it was disabled.
                block.Init(cfgBlock, lic, this);
                block.OnAllBlocksInited();
                settings.Update();
            }

        }
        /// <summary>
        /// An unknown id throws. The block row is marked IsDeleted, and each link touching the
        /// block is removed and its row marked. The block then gets OnDelete, is dropped from both
        /// maps, settings are saved, and the remaining blocks are notified.
        /// </summary>
        public void RemoveBlockInternal(int BlockId) {
            lock (allblocks) {

                var block = allblocks[BlockId];
          
                var cfgBlock = allsettings[BlockId];
                var flow = settings.GetSub("EventsFlow");
                var flowLines = flow.GetArr("Lines");
                cfgBlock.Set("IsDeleted", true);

                var removed = alllinks.Where(l => l.from.block == BlockId || l.to.block == BlockId).ToList();
                foreach (var r in removed) RemoveLink(r, flowLines);

                block.OnDelete();
                
                allsettings.Remove(BlockId);
                allblocks.Remove(BlockId);

                settings.Update();


                var cblocks = allblocks.Values.ToList();
                foreach (var b in cblocks)
                    b.OnOtherDelete(block);
            }

        }
        /// <summary>
        /// The order matters: blocks must be in allblocks before LoadLinks, or their links cannot
        /// be wired.
        /// </summary>
        void LoadEventsFlow() {
            var flow = settings.GetSub("EventsFlow");


            var flowBlocks = flow.GetArr("Blocks");
            var flowLines = flow.GetArr("Lines");

            lock (allblocks) {
                LoadBlocks(flowBlocks);
                IncludeReadersBlocks();
                LoadLinks(flowLines);

                //init enabled blocks
                foreach (var i in allblocks.Values)
                    if(i.IsEnabled)
                        i.OnAllBlocksInited();
            }
        }
        /// <summary>
        /// Every row that is not deleted enters alllinks, even when an end block is missing or
        /// disabled; only links with both ends present and enabled are wired. Missing fields read
        /// as -1.
        /// </summary>
        void LoadLinks(BRIVONEX.Settings.SettingsArray flowLines) {
            foreach (var l in flowLines) {
                if( l.Get<bool>("IsDeleted", false)) {
                    continue;
                } 


                FlowLink _link = new FlowLink(
                    l.Get<int>("fromblock", -1),
                    l.Get<int>("fromout", -1),
                    l.Get<int>("toblock", -1),
                    l.Get<int>("toin", -1)
                    );

                alllinks.Add(_link);

                if (!allblocks.ContainsKey(_link.from.block) || !allblocks.ContainsKey(_link.to.block)) {
                    continue;
                }
            
                IFlowBlock from = allblocks[_link.from.block];
                IFlowBlock to = allblocks[_link.to.block];

                if (!from.IsEnabled || !to.IsEnabled) {
                    continue;
                }
                from.MapOutAdd(_link.from.outport, _link.to.block, _link.to.inport, to.InPortsGet()[_link.to.inport]);
            }
        }
        /// <summary>
        /// A reader entry replaces any flow block loaded with the same id.
        /// </summary>
        void IncludeReadersBlocks() {
            
            lock (CoreService.readers.allreaders) {

                var rdrs = CoreService.readers.allreaders;
                var rset = CoreService.readers.allsettings;

                foreach (var i in rdrs) {
                    allblocks[i.Key] = i.Value;
                    allsettings[i.Key] = rset[i.Key];
                }
            }
        }

        /// <summary>
        /// Deleted rows, unlicensed plugins and unknown plugin names are skipped. A disabled block
        /// is still created and registered, but not initialised, so EnableBlockInternal can
        /// initialise it later.
        /// </summary>
        void LoadBlocks(BRIVONEX.Settings.SettingsArray flowBlocks) {
            foreach (var l in flowBlocks) {
                if (l.Get<bool>("IsDeleted", false)) {
                    continue;
                }



                // A row without blockid is registered under -1.
                int id = l.Get<int>("blockid", -1);
                var key = l.Get<string>("PluginName", "PluginName");

                if (!lic(key)) {
                    OnLog("NotLicensed " + key);
                    continue;
                }


                IFlowBlockPluginFabric fb;
                lock (CoreService.plugins.flowblocksFabrics) {
                    if (!CoreService.plugins.flowblocksFabrics.TryGetValue(key, out fb)) {
                        OnLog("Not found " + key + " in flow blocks");
                        continue;
                    }
                }

                IFlowBlock block = fb.CreateBlock(id);
                // A row without an IsEnabled value counts as enabled.
                block.IsEnabled = l.Get<bool>("IsEnabled", true);
                if(block.IsEnabled) block.Init(l, lic, this);
                

                allblocks[id] = block;
                allsettings[id] = l; // сохраняем дескриптор
            }
        }

      
    }




     
}

/*
 * Collects tag reads from the block's single input and keeps only the newest read for each group
 * key. When the GetAndClear command is called, each kept read is rendered through a text template.
 * Init parses that template once into literal and placeholder slots, and picks the grouping
 * function from the GroupBy setting, so Init must run before input arrives. OnInput and ExecProc
 * share the held-read dictionaries under rootlock. Input overwrites entries by key and stamps them
 * with the batch time, and the command swaps in empty dictionaries before it renders.
 */
using BRIVONEX.Settings;
using ExportPluginsTypes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FlowBlockTagsOnline
{
    public class TagsOnline : AFlowBlock
    {
        private int BlockIndex;
        private ISettingsHolder settings;
        /// <summary>
        /// These source fields need a key after the colon in their placeholder, and RegDynamics
        /// turns them into literals without one.
        /// </summary>
        private static readonly HashSet<DataBlock> fmtonly = new HashSet<DataBlock>() { DataBlock.SrcDate, DataBlock.SrcDbl, DataBlock.SrcInt,
                                                                                      DataBlock.SrcObj, DataBlock.SrcStr, DataBlock.SrcBool};
        private Func<string, bool> lic;
        /// <summary>
        /// template and formats are parallel arrays with one entry per slot. Placeholder slots in
        /// template are overwritten in place on every render.
        /// </summary>
        private string[] template;
        private string[] formats;
        private Dictionary<DataBlock, List<int>> dataPos;
        private Func<TagReadInfo, string> group;
        /// <summary>
        /// holdreads and holdreadsTime always carry the same keys, because OnInput, ClearOld and
        /// ExecProc change them together.
        /// </summary>
        private Dictionary<string, TagReadInfo> holdreads;
        private Dictionary<string, DateTime> holdreadsTime;
        /// <summary>
        /// A value of 0 or below sets no age limit.
        /// </summary>
        private int TimeoutMs;
        /// <summary>
        /// readsFromClear counts input batches up to this limit, and then ClearOld runs.
        /// </summary>
        const int CLEAR_OLD_AFTER = 100;
        int readsFromClear = 0;



        public TagsOnline(int BlockId)
        {
            this.BlockIndex = BlockId;
        }
        /// <summary>
        /// If the license check fails, Init returns before anything is set, and that includes
        /// settings. The defaults are a template of "Unconfigured log!", a TimeoutMs of 0 and
        /// grouping by EPC.
        /// </summary>
        public override void Init(ISettingsHolder settings, Func<string, bool> licCheck, IFlowBlockController controller)
        {
            lic = licCheck;
            if (!lic("TagsOnline"))
                return;
            lock (rootlock)
            {
                ParseTemplate(settings.Get<string>("Template", "Unconfigured log!"));
                holdreads = new Dictionary<string, TagReadInfo>();
                holdreadsTime = new Dictionary<string, DateTime>();
                this.TimeoutMs = settings.Get("TimeoutMs", 0);
                var groupby = settings.Get("GroupBy", "EPC");
                var groupbyparam = settings.Get("GroupByParam", "");
                CalcGroup(groupby, groupbyparam);
            }
            settings.Update();
            this.settings = settings;
        }
        
        /// <summary>
        /// Reads with equal keys replace each other in OnInput, so the chosen key decides what
        /// counts as one tag. For example, Antenna gives reader 3 port 1 the key "3:1". The
        /// parameter modes look up GroupByParam under the source dictionary's lock and fall back to
        /// "". All reads that lack the parameter therefore share one entry. Any other GroupBy value
        /// leaves group unchanged.
        /// </summary>
        private void CalcGroup(string groupby, string groupbyparam)
        {
            switch (groupby)
            {
                case "TID": group = (rd) => rd.Tid; break;
                case "Antenna": group = (rd) => rd.reader.BlockId().ToString() + ":" + rd.AntennaPort.ToString(); break;
                case "StrParam":
                    group = (rd) =>
                    {
                        lock (rd.stringSource)
                        {
                            if (rd.stringSource.ContainsKey(groupbyparam))
                                return rd.stringSource[groupbyparam];
                            else
                                return "";
                        }
                    };
                    break;
                case "ReaderIndex": group = (rd) => rd.reader.BlockId().ToString(); break;
                case "ObjParam":
                    group = (rd) =>
                    {
                        lock (rd.objectSource)
                        {
                            if (rd.objectSource.ContainsKey(groupbyparam))
                                return rd.objectSource[groupbyparam].ToString();
                            else
                                return "";
                        }
                    };
                    break;
                case "EPC": group = (rd) => rd.Epc; break;
                case "IntParam":
                    group = (rd) =>
                    {
                        lock (rd.intSource)
                        {
                            if (rd.intSource.ContainsKey(groupbyparam))
                            {
                                int p = rd.intSource[groupbyparam];
                                return p.ToString();
                            }
                            else
                                return "";
                        }
                    };
                    break;
                // Every call yields a new number, so no read is replaced. The increment runs under
                // the rootlock held by OnInput.
                case "nogroup": group = (rd) => { currID++; return currID.ToString(); }; break;
            }
        }
        /// <summary>
        /// This counter is never reset, so nogroup keys keep rising across GetAndClear calls.
        /// </summary>
        long currID = 0;
        /// <summary>
        /// Splits the template into parallel arrays, template and formats, with one entry per
        /// literal or placeholder. For "EPC=%EPC% at %Date:HH:mm%" the result is template
        /// ["EPC=", "EPC", " at ", "Date", ""], formats ["", "", "", "HH:mm", ""] and
        /// dataPos EPC-&gt;[1], Date-&gt;[3].
        /// </summary>
        private void ParseTemplate(string Template)
        {
            //1. Надо выделить динамические части.
            //2. Если встретился формат - парсить
            //3. Также удостовериться что они все реально попадут в шаблон, иначе расстраиваётся порядок данных 
            var outtemplate = new List<string>();
            var outformat = new List<string>();
            dataPos = new Dictionary<DataBlock, List<int>>();
            var acc = Template;
            do
            {
                var percPos = acc.IndexOf('%');
                if (percPos < 0)
                {
                    outformat.Add("");
                    outtemplate.Add(acc);
                    break;
                }
                // A % at position 0 adds no empty literal, so adjacent placeholders take
                // neighbouring slots.
                if (percPos > 0)
                {
                    outformat.Add("");
                    outtemplate.Add(acc.Substring(0, percPos));
                }
                var rest = acc.Substring(percPos + 1);
                var nextPercPos = rest.IndexOf('%');
                // An unclosed % ends parsing, and the tail is kept as a literal together with its
                // %.
                if (nextPercPos < 0)
                {
                    outtemplate.Add("%" + rest);
                    outformat.Add("");
                    break;
                }
                var dynamic = rest.Substring(0, nextPercPos);
                string fmt;
                // outtemplate.Count is the index the placeholder is about to take, which is the
                // slot RenderTemplate will later write.
                if (!RegDynamics(dynamic, outtemplate.Count, out fmt))
                {
                    outtemplate.Add("%" + dynamic);
                    outformat.Add("");
                    // The closing % stays in acc so it can open the next placeholder. For example,
                    // "50%off%EPC%" gives ["50", "%off", "EPC", ""] and renders as "50%off"
                    // followed by the EPC.
                    acc = rest.Substring(nextPercPos);
                }
                else
                {
                    //внести вывод в outtemplate
                    outtemplate.Add(dynamic);
                    outformat.Add(fmt);

                    //на стыке закрывающий для этой и открывающий для следующей - присваиваем
                    acc = rest.Substring(nextPercPos + 1);
                    //продолжить
                }

            }
            while (true);
            template = outtemplate.ToArray();
            formats = outformat.ToArray();
        }
        private bool RegDynamics(string dynamic, int pos, out string fmt)
        {
            fmt = "";
            try
            {
                // Only the first colon splits name from format, so "Date:HH:mm" gives the
                // format "HH:mm".
                var dpos = dynamic.IndexOf(':');
                var name = dynamic;
                if (dpos > 0)
                {
                    name = dynamic.Substring(0, dpos);
                    fmt = dynamic.Substring(dpos + 1);
                }
                // Enum.Parse is case-sensitive. An unknown name throws, and the catch turns that
                // into a literal; so does a number, which Enum.Parse would take.
                if (!System.Enum.IsDefined(typeof(DataBlock), name.Trim())) return false;
                var field = (DataBlock)System.Enum.Parse(typeof(DataBlock), name);
                // A Date with no format gets "yyyy.MM.dd HH:mm:ss". A given format is tried once
                // by printing the current time. If DateTime.ToString rejects that format, it
                // throws, and the catch turns the placeholder into a literal.
                if (field == DataBlock.Date)
                {
                    if (fmt == "")
                        fmt = "yyyy.MM.dd HH:mm:ss";
                    else
                        System.Console.WriteLine(DateTime.Now.ToString(fmt));
                }

                // FromSourceFill uses the format text as the dictionary key, so "SrcStr:Lot" reads
                // stringSource["Lot"].
                if (fmtonly.Contains(field) && fmt == "") return false;


                // A field that is used several times keeps every slot it occupies, so "%EPC%
                // %EPC%" fills both.
                if (!dataPos.ContainsKey(field))
                    dataPos[field] = new List<int>();
                dataPos[field].Add(pos);
                return true;
            }
            catch
            {
                return false;
            }
        }



        /// <summary>
        /// RenderTemplate changes the shared template array, so ExecProc calls it under
        /// lock(template). Holding read.rootlock keeps the read's fields steady while they are
        /// copied.
        /// </summary>
        private string RenderTemplate(TagReadInfo read)
        {
            lock (read.rootlock)
            {
                foreach (var i in dataPos.Keys)
                {
                    switch (i)
                    {
                        case DataBlock.Antenna:
                            FromValueFill(i, read.AntennaPort.ToString());
                            break;
                        case DataBlock.Date:
                            foreach (var p in dataPos[i])
                                this.template[p] = read.DateRead.ToString(formats[p]);
                            break;
                        case DataBlock.EPC:
                            FromValueFill(i, read.Epc);
                            break;
                        case DataBlock.TID:
                            FromValueFill(i, read.Tid);
                            break;
                        case DataBlock.ReadCount:
                            FromValueFill(i, read.ReadCount.ToString());
                            break;
                        case DataBlock.Rssi:
                            FromValueFill(i, read.Rssi.ToString());
                            break;
                        case DataBlock.ReaderName:
                            FromValueFill(i, read.reader.Caption());
                            break;
                        case DataBlock.AntName:
                            FromValueFill(i, read.reader.AntName(read.AntennaPort));
                            break;
                        case DataBlock.SrcDate:
                            FromSourceFill(read, i, read.dateSource);
                            break;
                        case DataBlock.SrcDbl:
                            FromSourceFill(read, i, read.dblSource);
                            break;
                        case DataBlock.SrcInt:
                            FromSourceFill(read, i, read.intSource);
                            break;
                        case DataBlock.SrcObj:
                            FromSourceFill(read, i, read.objectSource);
                            break;
                        case DataBlock.SrcStr:
                            FromSourceFill(read, i, read.stringSource);
                            break;
                        case DataBlock.SrcBool:
                            FromSourceFill(read, i, read.boolSource);
                            break;

                    }
                }
            }


            return string.Join("", template);
        }

        private void FromValueFill(DataBlock field, string val)
        {
            foreach (var p in dataPos[field])
                this.template[p] = val;
        }

        /// <summary>
        /// A null dictionary or a missing key writes the fixed missing-data text. A value that is
        /// found is written through ToString.
        /// </summary>
        private void FromSourceFill<T>(TagReadInfo read, DataBlock field, Dictionary<string, T> data)
        {
            if (data == null)
            {
                foreach (var p in dataPos[field])
                    this.template[p] = "нет данных";
                return;
            }
            foreach (var p in dataPos[field])
            {
                var key = formats[p];
                if (!data.ContainsKey(key))
                    this.template[p] = "нет данных";
                else
                    this.template[p] = data[key].ToString();
            }
        }

        public override int BlockId()
        {
            return BlockIndex;
        }

        public override Dictionary<string, string> ExecProc(string cmdName, Dictionary<string, string> p)
        {
            if (cmdName != "GetAndClear")
                throw new NotImplementedException();
            // Rendered lines get the keys "1", "2" and so on, because the "Result" entry is
            // already counted. If no reads are held, only Result=OK is returned.
            var Result = new Dictionary<string, string>() { { "Result", "OK" } };
            Dictionary<string, TagReadInfo> currreads;
            Dictionary<string, DateTime> times;
            // Swapping the dictionaries under the lock hands the held reads to this call, while
            // OnInput keeps filling fresh ones during rendering.
            lock (rootlock)
            {
                currreads = holdreads;
                times = holdreadsTime;
                holdreads = new Dictionary<string, TagReadInfo>();
                holdreadsTime = new Dictionary<string, DateTime>();
            }

            // Only groups whose last batch arrived within TimeoutMs before this call are returned;
            // a TimeoutMs of 0, the default, sets no limit. The template slots are shared by the
            // block, so calls on different threads render one at a time.
            var mindt = TimeoutMs > 0 ? DateTime.Now.AddMilliseconds(-TimeoutMs) : DateTime.MinValue;
            foreach (var kv in currreads.Where((kv) => times[kv.Key] > mindt))
                lock (template) Result[Result.Count.ToString()] = RenderTemplate(kv.Value);


            return Result;
        }

        /// <summary>
        /// settings is set only by an Init that passed the license check.
        /// </summary>
        public override string Caption()
        {
            return settings.Get<string>("Name", "Unknown");
        }

        public override int InCount()
        {
            return 1;
        }

        /// <summary>
        /// With one input and no outputs, the block hands its data out only through ExecProc.
        /// </summary>
        public override int OutCount()
        {
            return 0;
        }
        private void OnInput(List<TagReadInfo> reads)
        {

            // One timestamp covers the whole batch and is taken before waiting for the lock.
            var t = DateTime.Now;
            lock (rootlock)
            {
                foreach (var read in reads)
                {
                    var key = group(read);
                    // A later read with the same key, even within the same batch, overwrites the
                    // earlier one.
                    holdreads[key] = read;
                    holdreadsTime[key] = t;
                }

                // The counter counts batches, not reads. ClearOld runs on the 101st batch since
                // the last clear.
                readsFromClear++;
                if (readsFromClear > CLEAR_OLD_AFTER)
                {
                    ClearOld();
                    readsFromClear = 0;
                }
            }
        }
        

        /// <summary>
        /// ClearOld runs under OnInput's rootlock. With a TimeoutMs of 5000, an entry stamped 7 s
        /// ago is removed. With a TimeoutMs of 0, mindt is DateTime.MinValue, so entries stay until
        /// GetAndClear. Keys are collected first because a Dictionary can't change while it is
        /// being enumerated.
        /// </summary>
        private void ClearOld()
        {
            var mindt = TimeoutMs > 0 ? DateTime.Now.AddMilliseconds(-TimeoutMs) : DateTime.MinValue;
            var lst = new List<string>();
            foreach (var p in holdreadsTime)
            {
                if (p.Value < mindt)
                    lst.Add(p.Key);
            }
            if (lst.Count == 0) return;
            lst.ForEach((k) =>
            {
                holdreads.Remove(k);
                holdreadsTime.Remove(k);
            });
        }
        public override void InPortsFill()
        {
            base.InPortsFill();
            // Port 0 is the block's only input.
            this.InPorts[0] = OnInput;
        }
        public override void OnOtherDelete(IFlowBlock block)
        {

        }
        public override void OnOtherDisable(IFlowBlock block)
        {

        }
        public override void OnDisable()
        {

        }

        public override void OnDelete()
        {

        }

        public override void OnAllBlocksInited()
        {

        }
    }
}

/*
 * Renders a tag read as text from a template in which %Name% or %Name:format% marks a field of the
 * read. The constructor splits the template once into an array of segments. dataPos records which
 * segments hold which field, and formats holds each segment's format text. Process overwrites
 * those segments with the read's values and joins all segments, and a template with no recognised
 * field is returned unchanged. Text between percent signs that is not a field name stays literal,
 * percent sign included.
 */
using RfidNavigator;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExportPluginsTypes
{
    public class TagTextRenderer
    {
        private string[] template;
        private string[] formats;
        /// <summary>
        /// Maps each field to its segment indexes, so a field used twice gets two indexes.
        /// </summary>
        private Dictionary<DataBlock, List<int>> dataPos;
        private string Raw;
        private bool isRaw = false;
        /// <summary>
        /// These fields need a part after the colon, which names the key in the matching source
        /// dictionary, as in %SrcStr:Lot%.
        /// </summary>
        private static readonly HashSet<DataBlock> fmtonly = new HashSet<DataBlock>() { DataBlock.SrcDate, DataBlock.SrcDbl, DataBlock.SrcInt , DataBlock.SrcObj , DataBlock.SrcStr  ,DataBlock.SrcBool };

        public TagTextRenderer(string Template)
        {
            Raw = Template;
            ParseTemplate(Template);
            isRaw = (dataPos.Count == 0);
        }

        private void ParseTemplate(string Template)
        {
            // "Tag %EPC% at %Date:HH:mm%" gives segments ["Tag ", "EPC", " at ", "Date", ""] with
            // formats ["", "", "", "HH:mm", ""], and dataPos maps EPC to 1 and Date to 3.
            List<string> tmpl = new List<string>();
            List<string> fmt = new List<string>();
            dataPos = new Dictionary<DataBlock, List<int>>();
            string acc = Template;
            while (true)
            {
                var percPos = acc.IndexOf('%');
                if (percPos < 0)
                {
                    fmt.Add("");
                    tmpl.Add(acc);
                    break;
                }
                else
                {
                    if (percPos > 0)
                    {
                        fmt.Add("");
                        tmpl.Add(acc.Substring(0, percPos));
                    }

                    var rest = acc.Substring(percPos + 1);
                    var nextPercPos = rest.IndexOf('%');
                    // A lone percent sign with no closing one stays in the text.
                    if (nextPercPos < 0)
                    {
                        tmpl.Add("%" + rest);
                        fmt.Add("");
                        break;
                    }
                    else
                    {
                        var dynamic = rest.Substring(0, nextPercPos);

                        string format;
                        // tmpl.Count is the index this segment will take.
                        if (!RegDynamics(dynamic, tmpl.Count, out format))
                        {
                            tmpl.Add("%" + dynamic);
                            fmt.Add("");
                            // The closing percent sign is kept so it can open the next field: "5%
                            // off %EPC%" gives the literal "% off " and then the EPC field.
                            acc = rest.Substring(nextPercPos);
                        }
                        else
                        {
                            tmpl.Add(dynamic);
                            fmt.Add(format);
                            acc = rest.Substring(nextPercPos + 1);
                        }
                    }
                }
            }
            this.template = tmpl.ToArray();
            this.formats = fmt.ToArray();
        }

        private bool RegDynamics(string dynamic, int pos, out string fmt)
        {
            fmt = "";
            try
            {
                int dpos = dynamic.IndexOf(':');
                string name = dynamic;
                if (dpos > 0)
                {
                    name = dynamic.Substring(0, dpos);
                    fmt = dynamic.Substring(dpos + 1);
                }

                // Only names count: Enum.Parse also takes a number, such as %5% in plain text.
                if (!Enum.IsDefined(typeof(DataBlock), name.Trim()))
                    return false;
                DataBlock field = (DataBlock)Enum.Parse(typeof(DataBlock), name);
                // A Date without a format gets a default, and a given format is tried on the
                // current time, where an invalid one throws.
                if (field == DataBlock.Date)
                {
                    if (fmt == "")
                        fmt = "yyyy.MM.dd HH:mm:ss";
                    else
                    {
                        Console.WriteLine(DateTime.Now.ToString(fmt));
                    }
                }
                
                // A source field with no key cannot be looked up, so it stays literal.
                if (fmtonly.Contains(field) && fmt == "")
                    return false;

                if (!dataPos.ContainsKey(field))
                    dataPos[field] = new List<int>();
                dataPos[field].Add(pos);
                return true;
            }
            catch
            {
                // Any exception, such as one from an invalid Date format, keeps the text literal.
                return false;
            }
        }

        public string Process(TagReadInfo read)
        {
            if (isRaw)
                return Raw;
            // The read's lock is held while its fields and source dictionaries are read; the
            // template array belongs to the renderer and its field segments are rewritten on every
            // call, while literal segments never are.
            lock (read.rootlock)
            {
                foreach (var t in dataPos.Keys)
                {
                    switch (t)
                    {
                        case DataBlock.Antenna    : FromValueFill(t, read.AntennaPort.ToString()); break;
                        case DataBlock.Date       : FromFormatFill(t, read.DateRead);              break;
                        case DataBlock.EPC        : FromValueFill(t, read.Epc);                    break;
                        case DataBlock.TID        : FromValueFill(t, read.Tid);                    break;
                        case DataBlock.Rssi       : FromValueFill(t, read.Rssi.ToString());        break;
                        case DataBlock.ReadCount  : FromValueFill(t, read.ReadCount.ToString());   break;
                        // ReaderName and AntName need read.reader to be set.
                        case DataBlock.ReaderName : FromValueFill(t, read.reader.Caption());       break;
                        case DataBlock.AntName    : FromValueFill(t, read.reader.AntName(read.AntennaPort));       break;
                        case DataBlock.SrcDate    : FromSourceFill(read, t, read.dateSource);      break;
                        case DataBlock.SrcDbl     : FromSourceFill(read, t, read.dblSource);       break;
                        case DataBlock.SrcInt     : FromSourceFill(read, t, read.intSource);       break;
                        case DataBlock.SrcObj     : FromSourceFill(read, t, read.objectSource);    break;
                        case DataBlock.SrcStr     : FromSourceFill(read, t, read.stringSource);    break;
                        case DataBlock.SrcBool    : FromSourceFill(read, t, read.boolSource);      break;
                    }
                }
            }
            return string.Join("",template);            
        }

        private void FromValueFill(DataBlock field, string val)
        {
            foreach (var i in dataPos[field])
                template[i] = val;
        }

        /// <summary>
        /// Each field gets the value in its own format, e.g. %Date:HH:mm% beside %Date%.
        /// </summary>
        private void FromFormatFill(DataBlock field, IFormattable val)
        {
            foreach (var i in dataPos[field])
                template[i] = val.ToString(formats[i], null);
        }

        private void FromSourceFill<T>(TagReadInfo read, DataBlock field, Dictionary<string, T> data)
        {            
            if (data == null)
            {
                foreach (var i in dataPos[field])            
                    template[i] = "нет данных";
            }
            else
            {
                foreach (var i in dataPos[field])
                {
                    // For source fields the format slot holds the key, so %SrcInt:Count% reads
                    // intSource["Count"]; a missing dictionary or key gives a fixed no-data text.
                    var inds = formats[i];                    
                    if (!data.ContainsKey(inds))
                        template[i] = "нет данных";
                    else
                        template[i] = data[inds].ToString();
                }
            }
        }
    }
}

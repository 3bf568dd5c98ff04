/*
 * Base for plugins that ship their web UI as a zip resource. UncompressResources unpacks it.
 * Entries outside the parts folder become static files keyed by lowercased path, which
 * RegisterStatics copies into a host dictionary. Entries under parts are templates, a stylesheet
 * and a script skeleton, and once every entry has been read GenJSPart fills the skeleton with the
 * escaped templates to produce jsPart. cssPart returns the stylesheet unchanged, and ExecProc
 * refuses every command unless overridden.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zip;

namespace ExportPluginsTypes
{
    public abstract class AWebPlugin : IWebPlugin
    {
        private Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

        private string csspart = "";
        private string jspart = "";
        private string maintemplate = "";
        private string jstemplate = "";
        private Dictionary<string, string> subtemplates = new Dictionary<string, string>();
        private Dictionary<string, string> othertemplates = new Dictionary<string, string>();

        /// <summary>
        /// Escapes backslashes, quotes and line breaks so the template fits in a single-quoted JS
        /// string; three passes shrink runs of up to eight spaces to one.
        /// </summary>
        private string WrapTemplateToJs(string templatefile)
        {
            // Backslashes are doubled first, so the backslashes added by the later escapes are not
            // doubled again.
            return new StringBuilder(templatefile).Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\r\n", "\\r\\n").Replace("  ", " ").Replace("  ", " ").Replace("  ", " ").Replace("\n", "\\n").ToString();            
        }

        protected void UncompressResources(Stream assembly_res)
        {
            // Static files are replaced on each call, while templates from an earlier call stay
            // unless a part of the same name overwrites them.
            files = new Dictionary<string, byte[]>();
            using (ZipFile zip = ZipFile.Read(assembly_res))
            {                
                foreach (var file in zip)
                {
                    if (file.IsDirectory)
                        continue;
                    MemoryStream ms = new MemoryStream((int)file.UncompressedSize);
                    file.Extract(ms);
                    var bytedata = ms.ToArray();
                    var lower = file.FileName.ToLower();
                    if (!lower.StartsWith("parts"))
                        files[lower] = bytedata;
                    else
                        processDynamics(lower, bytedata);
                }
            }
            // Runs once after all entries have been read, because temp.js may come after the
            // templates in the archive.
            GenJSPart();
        }

        private void GenJSPart()
        {
            var strsubs = new StringBuilder();
            strsubs.Append("{");
            // Builds a JS object literal such as {'subrow':'...',} from names and already escaped
            // template text.
            foreach (var t in subtemplates)
            {
                strsubs.Append("'");
                strsubs.Append(t.Key);
                strsubs.Append("'");
                strsubs.Append(":");
                strsubs.Append("'");
                strsubs.Append(t.Value);
                strsubs.Append("',");
            }
            strsubs.Append("}");
            var stroths = new StringBuilder();
            stroths.Append("{");
            foreach (var t in othertemplates)
            {
                stroths.Append("'");
                stroths.Append(t.Key);
                stroths.Append("'");
                stroths.Append(":");
                stroths.Append("'");
                stroths.Append(t.Value);
                stroths.Append("',");
            }
            stroths.Append("}");           
            // The main template goes inside the skeleton's own quotes, while the two map
            // placeholders are replaced together with their quotes so that they become object
            // literals; without a temp.js the skeleton is empty, and so is jspart.
            jspart = new StringBuilder(jstemplate).Replace("{{{maintemplate}}}", maintemplate).Replace("'{{{subtemplates}}}'", strsubs.ToString()).Replace("'{{{othertemplates}}}'", stroths.ToString()).ToString();
        }

        private void processDynamics(string filename, byte[] filedata)
        {
            // For example, parts/subrow.hbs becomes subrow.hbs and is stored under the key subrow.
            var partname = filename.Replace("parts/","");
            var str = Encoding.UTF8.GetString(filedata);
            
            switch (partname)
            {
                case "main.hbs": maintemplate = WrapTemplateToJs(str);                                                              break;
                case "all.css" : csspart = str;                                                                                     break;
                case "temp.js":  jstemplate = str;                                                                                  break;
                // Any other part must be a .hbs template, or the exception stops the whole unpack.
                default        : if (partname.StartsWith("sub")) subtemplates[partname.Replace(".hbs","")] = WrapTemplateToJs(str);          
                                 else 
                                 {
                                     if(!partname.EndsWith(".hbs"))
                                         throw new Exception("BrokenPart");
                                     othertemplates[partname.Replace(".hbs", "")] = WrapTemplateToJs(str);                              
                                 }
                                 break;
            }   
        }

        public abstract string PluginName();

        public string cssPart()
        {
            return csspart;
        }

        public string jsPart()
        {
            return jspart;
        }

        public void RegisterStatics(Dictionary<string, byte[]> static_files)
        {
            // Keys already in the host dictionary are overwritten.
            foreach (var f in files)
                static_files[f.Key] = f.Value;
        }

        public virtual Dictionary<string, string> ExecProc(string CmdName, Dictionary<string, string> p)
        {
            // Subclasses override this to handle commands, since the base accepts none.
            throw new NotSupportedException();
        }
    }
}

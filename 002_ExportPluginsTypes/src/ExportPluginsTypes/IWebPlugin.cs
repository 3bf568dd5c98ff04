using System.Collections.Generic;

namespace ExportPluginsTypes
{
    public enum RunStates
    {
        Started,
        Stopped,
        Reconnection,
    }

    public interface IWebPlugin
    {
        string PluginName();
        /// <summary>
        /// Adds this plugin's static files to the dictionary it is given, keyed by name.
        /// </summary>
        void RegisterStatics(Dictionary<string, byte[]> static_files);
        Dictionary<string, string> ExecProc(string CmdName, Dictionary<string, string> p);
        string jsPart();
        string cssPart();
    }

}

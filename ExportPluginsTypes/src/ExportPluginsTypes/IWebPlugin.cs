using System.Collections.Generic;

namespace ExportPluginsTypes
{
    public enum RunStates
    {
        Started,
        Stopped,
        Reconnection,
        Connected,
        Connecting,
        Disconnected,
        Error,
        LinkError,
        Dead,
        Failed,
        RebootDevice,
        HardwareError,
        // A running reader is Connected under every name, so the restore loop leaves it alone.
        Runned = Connected,
        Begin = Connected,
        Running = Connected,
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

    /// <summary>
    /// A web plugin that only supplies a configuration page.
    /// </summary>
    public interface IConfigPagePlugin : IWebPlugin
    {
    }

}

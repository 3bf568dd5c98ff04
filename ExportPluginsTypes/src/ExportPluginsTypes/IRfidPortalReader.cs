using System.Collections.Generic;

namespace ExportPluginsTypes
{
    /// <summary>
    /// A reader is also a flow block, so its tag reads leave through output ports.
    /// </summary>
    public interface IRfidPortalReader : IWebBlock, IFlowBlock
    {
        bool IsAlive();
        RunStates Status();
        void OnLog(string LogStr);
        List<string> GetLogs();
        void ReconnectReader();
        void StopReader();
        int MaxGpo();
        /// <summary>
        /// Pulses the output given by GpoId; MaxGpo gives the highest id.
        /// </summary>
        void PulseGpo(int GpoId);
        string AntName(int AntId);
    }
}

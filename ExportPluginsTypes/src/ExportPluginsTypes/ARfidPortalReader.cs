/*
 * Base for RFID reader blocks in the flow graph. It adds reader control (reconnect, stop, GPO
 * pulses, liveness), a run state that subclasses set, antenna names and a capped log, and gives
 * the flow lifecycle hooks empty bodies.
 */
using BRIVONEX.Settings;
using System.Collections.Generic;
using System.Linq;

namespace ExportPluginsTypes
{   
    public abstract class ARfidPortalReader : AFlowBlock, IRfidPortalReader
    {
        private RfidNavigator.LogsHolder LogList = new RfidNavigator.LogsHolder(100);
        protected RunStates RunState = RunStates.Stopped;
        protected Dictionary<int, string> ant = new Dictionary<int, string>();
        public abstract bool IsAlive();
        public abstract void ReconnectReader();
        public abstract void StopReader();
        public abstract int MaxGpo();
        public abstract void PulseGpo(int GpoId);
        

        public void OnLog(string LogStr)
        {
            LogList.Add(LogStr);
        }

        public List<string> GetLogs()
        {
            return LogList.All();
        }

        public RunStates Status()
        {
            return RunState;
        }

        public string AntName(int AntId)
        {
            // Antenna ports count from 1 but ant is keyed from 0, so port 1 reads ant[0]; a
            // missing entry gives a fixed unknown-antenna text.
            AntId--;
            if (!ant.ContainsKey(AntId))
                return "Неизвестная антенна";
            return ant[AntId];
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

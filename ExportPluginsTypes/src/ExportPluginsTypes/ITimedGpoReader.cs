using System;

namespace ExportPluginsTypes
{
    /// <summary>
    /// For readers that accept a pulse length set by the caller.
    /// </summary>
    public interface ITimedGpoReader
    {
        void PulseGpo(int GpoId, TimeSpan pulsetime);
    }
}

using System;
using System.Collections.Generic;

namespace ExportPluginsTypes
{
    public interface IWebBlock
    {
        int BlockId();
        string Caption();

        /// <summary>
        /// licCheck is a predicate the block receives together with its settings and its
        /// controller.
        /// </summary>
        void Init(BRIVONEX.Settings.ISettingsHolder settings, Func<string, bool> licCheck, IFlowBlockController controller);
        Dictionary<string, string> ExecProc(string cmdName, Dictionary<string, string> p);
    }
}

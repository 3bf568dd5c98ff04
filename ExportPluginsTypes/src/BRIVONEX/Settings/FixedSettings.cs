using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace BRIVONEX.Settings
{
    /// <summary>
    /// A read-only copy of another holder's keys, taken when this object is constructed.
    /// </summary>
    public class FixedSettings : ISettingsStorage
    {
        public SettingsHolder settingsholder;
        Dictionary<string, string> settings;
    
        public FixedSettings(ISettingsHolder from)
        {
            settings = from.GetUnderlyingDictClone();
        }

        public XmlTextReader Load()
        {
            // The holder shares this dictionary, so reloading does not undo Sets made after a
            // Reload.
            settingsholder.settings = settings;
            return null;
        }

        public void SetHolder(SettingsHolder settingsholder)
        {
            this.settingsholder = settingsholder;
        }

        /// <summary>
        /// Nothing is saved; changes stay in memory.
        /// </summary>
        public void Store()
        {
        }
    }
}

using System.Xml;

namespace BRIVONEX.Settings
{
    /// <summary>
    /// Loading and saving go through host callbacks, identified by the COM index.
    /// </summary>
    public class COMStoredSettings : ISettingsStorage
    {
        public delegate string COMLoad(int ComIndex);
        public delegate void COMStore(int ComIndex,string XMLSettings);

        private COMLoad load;
        private COMStore store;
        private SettingsHolder settingsholder;
        private int comID;
        
        public COMStoredSettings(int ComIndex,COMLoad loadFunc,COMStore storeFunc)
        {
            load = loadFunc;
            store = storeFunc;
            comID = ComIndex;
        }
        
        public void SetHolder(SettingsHolder settingsholder)
        {
            this.settingsholder = settingsholder;
        }
        
        public void Store()
        {
            store(comID, settingsholder.GetFullXml());
        }
       
        public XmlTextReader Load()
        {
            // The XML is merged into the holder here and null is returned; Reload parses nothing
            // more for this storage.
            settingsholder.UpdateFromXML(load(comID));
            return null;
        }
    }
}

using System.Xml;

namespace BRIVONEX.Settings
{
    public interface ISettingsStorage
    {
        /// <summary>
        /// Called by SettingsHolder's constructor before the first Load.
        /// </summary>
        void SetHolder(SettingsHolder settingsholder);          // Innerhalb des SettingsHolders explizit gerufen - Setzung des BackEnd
        void Store();
        XmlTextReader Load();
    }
}

using System.Collections.Generic;

namespace BRIVONEX.Settings
{
    /// <summary>
    /// Shared contract for the root holder and for prefixed sections; the Get implementations shown
    /// write Default back when a key is missing or its value cannot be converted.
    /// </summary>
    public interface ISettingsHolder
    {
        T Get<T>(string Key, T Default);
        string GetFullXml();
        void Reload();
        void Set(string Name, object Value);
        /// <summary>
        /// Persists the changes through the storage backend.
        /// </summary>
        void Update();
        void UpdateFromXML(string XMLData);
        SubSettings GetSub(string Prefix);
        SettingsArray GetArr(string ArrayName);
        Dictionary<string, string> GetUnderlyingDictClone();
        IEnumerable<T> GetSimpleArr<T>(string ArrayName, string FieldName, T Default);
    }
}

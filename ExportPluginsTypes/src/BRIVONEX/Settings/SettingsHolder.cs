using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;

namespace BRIVONEX.Settings
{
    /// <summary>
    /// Keeps every setting as a string keyed by name; sub-sections and arrays are only key prefixes
    /// on this one dictionary, and the storage backend decides where it is loaded from and saved
    /// to.
    /// </summary>
    public class SettingsHolder : ISettingsHolder
    {
        public Dictionary<string, string> settings;
        public Action<string> OnLog = null;
        protected bool updated = false;
        public string XMLText = "";
        ISettingsStorage store;  

        public SettingsHolder(Action<string> LoggingFunction,ISettingsStorage store)
        {
            OnLog = LoggingFunction;
            this.store = store;
            // The backend is given this instance before Reload, because Load in every backend
            // reads from or writes into this holder.
            store.SetHolder(this);            // Die Instanziierung des abstrakten Backends mit einer Referenz auf diese Instanz
            // Reload replaces the dictionary, so any Set made before this point would be lost.
            Reload();
        }

        public void Set(string Name, object Value)
        {
            // Values are stored through ToString, so a null Value throws here. A double is
            // written with the invariant culture, as Get reads it.
            var NameValue = Value is double ? ((double)Value).ToString(System.Globalization.NumberFormatInfo.InvariantInfo) : Value.ToString();
            if (settings.ContainsKey(Name))
            {
                // Writing an unchanged value leaves the updated flag clear, so Update does not
                // rewrite storage for no change.
                if (NameValue != settings[Name])
                {
                    settings[Name] = NameValue;
                    updated = true;
                }
            }
            else
            {
                settings[Name] = NameValue;
                updated = true;
            }
        }

        /// <summary>
        /// A missing key or a stored value that cannot be converted is overwritten with Default, so
        /// a read can mark the holder as changed. A null Default is returned without being stored.
        /// </summary>
        public T Get<T>(string Key, T Default)
        {
            if (settings.ContainsKey(Key))
            {
                try
                {
                    if (typeof(T).IsEnum)
                        return (T)Enum.Parse(typeof(T), settings[Key]);

                    // Only double is parsed with the invariant culture; the other numeric types
                    // use the current culture, so "1.5" reads the same on every machine only when
                    // T is double. A double that an earlier Set wrote in the current culture, such
                    // as "31,5", is no invariant number and is read in the current culture.
                    double d;
                    if (typeof(double) == typeof(T))
                        return (T)(object)(double.TryParse(settings[Key], System.Globalization.NumberStyles.Float, System.Globalization.NumberFormatInfo.InvariantInfo, out d) ? d : Convert.ToDouble(settings[Key]));
                    else
                        return (T)Convert.ChangeType(settings[Key], typeof(T));
                }
                catch
                {
                    Set(Key, Default);
                    return Default;
                }
            }
            else
            {
                if (Default != null)
                    Set(Key, Default);
                return Default;
            }
        }

        // Laden der X-Settings-Objekte über die abstrakte Ebene (IO)
        public void Reload()
        {
            settings = new Dictionary<string, string>();
            XmlTextReader reader = null;
            try
            {
                reader = store.Load();
                // A fixed snapshot has already replaced the dictionary inside Load, and host-callback
                // storage has merged its XML there, so no XML is parsed for them.
                if (store is FixedSettings || store is COMStoredSettings) return;
                if (reader == null) OnLog("Error: Cannot load settings (file not found)");
                XmlDocument doc = new XmlDocument();
                doc.Load(reader);

                foreach (XmlNode node in doc.GetElementsByTagName("SettingsData")[0].ChildNodes)
                {
                    // When a tag repeats, the first one wins. A comment or other non-element node
                    // is no setting; its name is no XML element name and could not be saved.
                    if (node.NodeType == XmlNodeType.Element && !settings.ContainsKey(node.Name))
                    {
                        // An empty element becomes an empty string, and only the first child
                        // node's value is kept.
                        var val = (node.HasChildNodes) ? node.FirstChild.Value : "";
                        settings.Add(node.Name, val);
                    }
                }
                // The reader is closed only after the loop; a missing SettingsData element throws
                // before this, and the catch closes it instead.
                reader.Close();
                doc = null;
                OnLog("Settings Loaded");
            }
            catch (Exception ex)
            {
                if (reader != null) reader.Close();
                OnLog("Error: Cannot load settings (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// Storage is written only when a Set has changed something since construction; the flag is
        /// never cleared, so every later Update writes again.
        /// </summary>
        public void Update()
        {
            if (updated)
            {
                store.Store();
            }
        }

        /// <summary>
        /// Values go through Set, so keys that are not in the XML stay as they are, and the result
        /// is stored at once through Update.
        /// </summary>
        public void UpdateFromXML(string XMLData)
        {
            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(new StringReader(XMLData)) { XmlResolver = null };
                XmlDocument doc = new XmlDocument();
                doc.Load(reader);

                foreach (XmlNode node in doc.GetElementsByTagName("SettingsData")[0].ChildNodes)
                {
                    if (node.NodeType != XmlNodeType.Element) continue;
                    var val = (node.HasChildNodes) ? node.FirstChild.Value : "";
                    Set(node.Name, val);
                }
                reader.Close();
                doc = null;
                OnLog("Settings Updatetd from XML");
                Update();
            }
            catch (Exception ex)
            {
                if (reader != null) reader.Close();
                OnLog("Error: Cannot load settings from XML (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// Keys become element names, so a key that is not a valid XML name makes this return an
        /// empty string.
        /// </summary>
        public string GetFullXml()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlElement data = doc.CreateElement("SettingsData");
                doc.AppendChild(data);

                foreach (var x in settings.Keys)
                {
                    XmlElement e = doc.CreateElement(x);
                    e.AppendChild(doc.CreateTextNode(settings[x]));
                    data.AppendChild(e);
                }
                return doc.OuterXml;
            }
            catch (Exception ex)
            {
                OnLog("Error: Settings not transfered not(" + ex.Message + ")");
                return "";
            }
        }

        public SubSettings GetSub(string Prefix)
        {
            return new SubSettings(Prefix, this);
        }

        public SettingsArray GetArr(string ArrayName)
        {
            return new SettingsArray(ArrayName, this);
        }

        /// <summary>
        /// The array object itself is not used; the count and the fields are read straight from the
        /// keys.
        /// </summary>
        public IEnumerable<T> GetSimpleArr<T>(string ArrayName, string FieldName, T Default)
        {
            SettingsArray arr = GetArr(ArrayName);
            // For example, ArrayName "Ant" and FieldName "Gain" read Ant_Count and then
            // Ant_0_Gain, Ant_1_Gain and so on.
            int count = Get(ArrayName + "_Count", 0);
            List<T> ret = new List<T>();
            for (int i = 0; i < count && count > 0; i++)
                ret.Add(Get(ArrayName + "_" + i + "_" + FieldName , Default));
            return ret;
        }

        /// <summary>
        /// Returns a copy, so changing the result does not change these settings.
        /// </summary>
        public Dictionary<string, string> GetUnderlyingDictClone()
        {
            return settings.ToDictionary(kv => kv.Key,kv=>kv.Value);
        }
    }
}

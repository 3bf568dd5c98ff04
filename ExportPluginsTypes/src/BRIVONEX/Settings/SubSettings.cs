using System;
using System.Collections.Generic;

namespace BRIVONEX.Settings
{
    /// <summary>
    /// A view on the parent holder in which every key gets the prefix followed by "_"; nested views
    /// stack their prefixes, for example "A_B_Key".
    /// </summary>
    public class SubSettings : ISettingsHolder
    {
        private ISettingsHolder main;
        private string pref;
        public SubSettings(string pref, ISettingsHolder settings)
        {
            this.pref = pref + "_";
            this.main = settings;
        }

        /// <summary>
        /// A missing key is written back to the parent with the prefixed name.
        /// </summary>
        public T Get<T>(string Key, T Default)
        {
            return main.Get(pref + Key, Default);
        }

        /// <summary>
        /// There is no XML form for one section alone; only the root holder makes one.
        /// </summary>
        public string GetFullXml()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reloads the whole root store, not just this section.
        /// </summary>
        public void Reload()
        {
            main.Reload();
        }

        public void Set(string Name, object Value)
        {
            main.Set(pref + Name, Value);
        }

        public void Update()
        {
            main.Update();
        }

        public void UpdateFromXML(string XMLData)
        {
            throw new NotSupportedException();
        }

        public SubSettings GetSub(string Prefix)
        {
            return new SubSettings(Prefix, this);
        }

        public SettingsArray GetArr(string ArrayName)
        {
            return new SettingsArray(ArrayName, this);
        }

        public IEnumerable<T> GetSimpleArr<T>(string ArrayName, string FieldName, T Default)
        {
            int count = Get(ArrayName + "_Count", 0);
            List<T> ret = new List<T>();
            for (int i = 0; i < count && count > 0; i++)
                ret.Add(Get(ArrayName + "_" + i + "_" + FieldName, Default));
            return ret;
        }

        public Dictionary<string, string> GetUnderlyingDictClone()
        {
            // Keeps only the keys under this prefix and strips the prefix from them; for example,
            // with prefix "Ant_", "Ant_Gain" becomes "Gain".
            var temp = main.GetUnderlyingDictClone();
            var ret = new Dictionary<string, string>();
            foreach (var x in temp)
            {
                if (!x.Key.StartsWith(pref)) continue;
                var key = x.Key.Substring(pref.Length);
                ret[key]=x.Value;
            }
            return ret;
        }
    }
}

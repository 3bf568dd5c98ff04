using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace BRIVONEX.Settings
{
        public class FileSettings : ISettingsStorage
        {
            private SettingsHolder settingsholder;
            protected string file="";

            public FileSettings(string FileName)
            {                
                // The path is made absolute once here, so a later change of working directory does
                // not move the file.
                file = Path.GetFullPath(FileName);
            }

            public void SetHolder(SettingsHolder settingsholder){
                this.settingsholder = settingsholder;
            }

            // Laden der Settings aus der XML-Datei
            public XmlTextReader Load()
            {
                return new XmlTextReader(file) { XmlResolver = null };
            }

            // Speichern der Settings als XML-Datei
            public void Store()
            {                
                // Each save builds a new document from the whole dictionary and replaces the file.
                XmlWriter xmlWriter = null;
                try
                {
                    XmlDocument doc = new XmlDocument();
                    XmlElement data = doc.CreateElement("SettingsData");
                    doc.AppendChild(data);
                    // Sort (not neccessary but it can be better readble)
                    var sortedKeyList = new List<string>(settingsholder.settings.Keys);
                    sortedKeyList.Sort();
                    // Generate list
                    foreach (var x in sortedKeyList)
                    {
                        XmlElement e = doc.CreateElement(x);
                        e.AppendChild(doc.CreateTextNode(settingsholder.settings[x]));
                        data.AppendChild(e);
                    }

                    XmlWriterSettings xmlWriterSettings = new XmlWriterSettings { NewLineChars = "\r\n", Indent = true, IndentChars = "    " };
                    // FileMode.Create truncates any existing file.
                    var sw = new FileStream(file, FileMode.Create);
                    xmlWriter = XmlWriter.Create(sw, xmlWriterSettings);
                    doc.Save(xmlWriter);
                    sw.Flush();
                    sw.Close();
                    settingsholder.OnLog("Settings saved");
                }
                catch (Exception ex)
                {
                    settingsholder.OnLog("Error: Settings not saved (" + ex.Message + ")");
                    
                }
            }
        }
}

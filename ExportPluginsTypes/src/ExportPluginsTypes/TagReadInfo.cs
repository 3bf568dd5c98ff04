/*
 * One tag read passed between flow blocks: fixed read data plus named, typed values that blocks
 * attach along the way.
 */
using System;
using System.Collections.Generic;
using ExportPluginsTypes;

namespace ExportPluginsTypes
{ 
    public class TagReadInfo
    {
        //Собственно информация
        public DateTime DateRead;
        public string Epc;
        public string Tid;
        public int AntennaPort;
        public int ReaderBlockId;
        //Информация, которую можно обработать
        public int ReadCount=0;
        public double Rssi;

        /// <summary>
        /// The reader that produced this read; renderers ask it for its caption and antenna names.
        /// </summary>
        public IRfidPortalReader reader;

        /// <summary>
        /// Any of these may be null, which the renderer shows as no data.
        /// </summary>
        public Dictionary<string, int> intSource;
        public Dictionary<string, double> dblSource;
        public Dictionary<string, string> stringSource;
        public Dictionary<string, bool> boolSource;
        public Dictionary<string, object> objectSource;
        public Dictionary<string, DateTime> dateSource;

        /// <summary>
        /// TagTextRenderer locks this while it renders the read.
        /// </summary>
        public object rootlock = new object();
    }
}

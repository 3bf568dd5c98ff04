/*
 * Tests for the shared SDK pieces: TagTextRenderer field formats, SettingsHolder saving and
 * reloading through FileSettings and COMStoredSettings, the two async pipes, and the plugin DLLs
 * in bin/plugins. The settings tests write through a holder, call Update, and then read the data
 * back with a new holder on the same file. The pipe tests run blocking waits on other tasks and
 * check them with timeouts. The DLL theory finds the repository root by walking up to
 * RfidService.sln.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BRIVONEX.AsyncData;
using BRIVONEX.Settings;
using ExportPluginsTypes;
using ReaderDemo;
using Xunit;

namespace Plugins.Tests
{
    public class SdkTests : InTempDir
    {
        [Fact]
        public void TagTextRendererFillsEachFieldInItsFormat()
        {
            var reader = new FDemo().CreateReader(7);
            reader.Init(Cfg("Name", "R7", "AntennaName2", "Door"), Lic(), null);
            var read = new TagReadInfo { Epc = "E1", AntennaPort = 2, ReadCount = 3, DateRead = new DateTime(2020, 1, 2, 3, 4, 5), reader = reader, stringSource = new Dictionary<string, string> { { "k", "v" } } };
            var r = new TagTextRenderer("%EPC% %Date% %Date:HH:mm% %Antenna%=%AntName% %ReaderName% %ReadCount% %SrcStr:k% %SrcInt:k% %SrcStr% %Bogus%");
            // %Date% on its own uses the yyyy.MM.dd HH:mm:ss form shown. %SrcInt:k% has no int
            // source and gives the fixed no-data text. %SrcStr% with no key and the unknown
            // %Bogus% are left as written.
            Assert.Equal("E1 2020.01.02 03:04:05 03:04 2=Door R7 3 v нет данных %SrcStr% %Bogus%", r.Process(read));
        }

        [Fact]
        public void SettingsSavedToFileReloadWithSubAndArrayKeys()
        {
            var file = Path.Combine(Dir, "config.xml");
            var h = new SettingsHolder(l => { }, new FileSettings(file));
            h.Set("Address", "http://127.0.0.1:8000/");
            // A sub-holder's keys are stored with its name and an underscore in front, as in
            // EventsFlow_On below.
            h.GetSub("EventsFlow").Set("On", true);
            h.GetSub("EventsFlow").GetArr("Lines").AddNew().Set("fromblock", 3);
            h.Set("Bad", "x");
            // A value that does not convert gives the default and keeps it.
            Assert.Equal(7, h.Get("Bad", 7));
            // Update writes the values to config.xml.
            h.Update();

            var again = new SettingsHolder(l => { }, new FileSettings(file));
            Assert.Equal("http://127.0.0.1:8000/", again.Get("Address", ""));
            Assert.True(again.Get("EventsFlow_On", false));
            // The default given for Bad was stored as the text "7".
            Assert.Equal("7", again.GetUnderlyingDictClone()["Bad"]);
            var lines = again.GetSub("EventsFlow").GetArr("Lines");
            Assert.Equal(1, lines.Count);
            Assert.Equal(3, lines[0].Get("fromblock", -1));
            // Each array row has its own _DBID key, and the first row's value is "0".
            Assert.Equal("0", again.Get("EventsFlow_Lines_0__DBID", ""));
            // GetSimpleArr gathers one field from each row of the array.
            Assert.Equal(new[] { 3 }, again.GetSub("EventsFlow").GetSimpleArr("Lines", "fromblock", -1));
        }

        [Fact]
        public void SettingsKeepDoublesAcrossCulturesAndSkipComments()
        {
            var file = Path.Combine(Dir, "config.xml");
            // Old was written by an earlier Set on a machine with a comma decimal culture.
            File.WriteAllText(file, "<SettingsData><!-- by hand --><Old>2,5</Old></SettingsData>");
            var h = new SettingsHolder(l => { }, new FileSettings(file));
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as its decimal separator; the culture is restored in finally so
            // later tests are not affected.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                h.Set("Power", 31.5);
                Assert.Equal(31.5, h.Get("Power", 0.0));
                // The stored "2,5" still reads as 2.5 under de-DE.
                Assert.Equal(2.5, h.Get("Old", 0.0));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            h.Update();
            // The saved 31.5 reloads under the restored culture.
            Assert.Equal(31.5, new SettingsHolder(l => { }, new FileSettings(file)).Get("Power", 0.0));

            string saved = null;
            // Building the holder writes the loaded XML back through the save callback, and the
            // comment is gone from what it writes.
            new SettingsHolder(l => { }, new COMStoredSettings(1, i => "<SettingsData><!-- by hand --><A>1</A></SettingsData>", (i, xml) => saved = xml));
            Assert.Equal("<SettingsData><A>1</A></SettingsData>", saved);
        }

        [Fact]
        public void ProcessablePipeSignalsProcessedOnlyWhenNothingIsQueuedOrOut()
        {
            var pipe = new AsyncProcessablePipe<string>();
            pipe.PushArray(new[] { "a", "b" });
            Assert.Equal("a", pipe.Pop());
            // Only "a" has been marked processed.
            pipe.ProcessedOne();
            // "b" is still queued.
            var waiting = Task.Factory.StartNew(() => pipe.WaitForProcessed(), TaskCreationOptions.LongRunning);
            Assert.False(waiting.Wait(200));
            pipe.Clear();
            // Clearing the queue empties it, and that releases the waiter.
            Assert.True(waiting.Wait(3000));
        }

        [Fact]
        public void AsyncPipeHandsItemsAcrossThreadsAndDropsOldestPastLimit()
        {
            // The pipe keeps at most 2 items.
            var pipe = new AsyncPipe<string>(2);
            // Pop blocks on another task until Push supplies an item.
            var popped = Task.Run(() => pipe.Pop());
            pipe.Push("a");
            Assert.True(popped.Wait(3000));
            Assert.Equal("a", popped.Result);
            pipe.Push(null);
            pipe.PushArray(new[] { "b", "c", "d" });
            // With a limit of 2, only the newest two items are left.
            Assert.Equal(new[] { "c", "d" }, pipe.PopAll());
            Assert.Empty(pipe.TryPopAll());
            // WaitForClear returns at once on an empty pipe.
            Assert.True(Task.Run(() => pipe.WaitForClear()).Wait(3000));
            // A limit of 0 is rejected.
            Assert.ThrowsAny<Exception>(() => new AsyncPipe<int>(0));
        }

        [Theory]
        [InlineData("FlowBlockFileLog", "FileLog")]
        [InlineData("ReaderEventDebug", "EventDebug")]
        [InlineData("ReaderDemo", "Demo")]
        [InlineData("FlowBlockMaskFilter", "MaskFilter")]
        [InlineData("FlowBlockWebPostExport", "WebPostExport")]
        [InlineData("FlowBlockLogAdd", "LogAdd")]
        [InlineData("FlowBlockTagsOnline", "TagsOnline")]
        [InlineData("FlowBlockTimeFilter", "TimeFilter")]
        public void PluginDllCreatesFactoryWithItsName(string assembly, string name)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries to the folder holding RfidService.sln, because the
            // plugins are built into its bin/plugins.
            while (!File.Exists(Path.Combine(root, "RfidService.sln")))
                root = Path.GetDirectoryName(root.TrimEnd('/', '\\'));
            var asm = Assembly.LoadFrom(Path.Combine(root, "bin", "plugins", assembly + ".dll"));
            // Each DLL must hold exactly one concrete IWebPlugin type.
            var type = asm.GetTypes().Single(t => typeof(IWebPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            var plugin = (IWebPlugin)Activator.CreateInstance(type);
            Assert.Equal(name, plugin.PluginName());
            // jsPart must start by registering the plugin under its own name in the plugins map.
            Assert.StartsWith("plugins['" + name + "'] = { main: '<p>" + name + ":", plugin.jsPart());
        }
    }
}

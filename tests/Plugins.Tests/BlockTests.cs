/*
 * Tests for the flow-block and reader plugins, run in-process. Each block is created from its
 * plugin factory and given a settings row from Cfg and a licence predicate from Lic. Reads come
 * from a Demo reader built by Source and are pushed through its output 0 by Send. Results are
 * checked in a Sink on a mapped output, in a written file, in an HTTP request or in the reader's
 * log. The TimeFilter tests cover absolute, relative and last-read triggers, both with and without
 * an output link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ExportPluginsTypes;
using FlowBlockFileLog;
using FlowBlockLogAdd;
using FlowBlockMaskFilter;
using FlowBlockTagsOnline;
using FlowBlockTimeFilter;
using FlowBlockWebPostExport;
using ReaderDemo;
using ReaderEventDebug;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>
    /// Each test gets its own temporary folder and settings file from InTempDir.
    /// </summary>
    public class BlockTests : InTempDir
    {
        [Fact]
        public void ReadersPutEpcOnMappedOutputAsOneBasedAntenna()
        {
            // Both reader kinds are expected to behave the same for PutEpc.
            foreach (var reader in new[] { new FEventDebug().CreateReader(1), new FDemo().CreateReader(1) })
            {
                // AntennaName2 names antenna 2, which is what a read on port 1 reports.
                reader.Init(Cfg("AntennaName2", "Door"), Lic(), null);
                var sink = new Sink();
                // Links output 1 of the reader to input 0 of block 2; output 0 stays unlinked.
                reader.MapOutAdd(1, 2, 0, sink.Put);
                // Output 0 is not mapped, so its read is dropped.
                reader.ExecProc("PutEpc", new Dictionary<string, string> { { "EPC", "E0" }, { "Port", "0" } });
                // Port is zero-based and selects the output; the read carries AntennaPort = Port +
                // 1, so port 1 becomes antenna 2.
                reader.ExecProc("PutEpc", new Dictionary<string, string> { { "EPC", "E1" }, { "Port", "1" } });
                // Single fails if E0 also reached the sink.
                var read = sink.Wait(1).Single();
                Assert.Equal("E1", read.Epc);
                Assert.Equal(2, read.AntennaPort);
                Assert.Equal("Door", reader.AntName(read.AntennaPort));
                Assert.Same(reader, read.reader);
                // The reader logs OnTags when it handles the read.
                Assert.Contains(reader.GetLogs(), l => l.EndsWith("] OnTags"));
            }
        }

        [Fact]
        public void FileLogWritesRenderedLine()
        {
            var file = Path.Combine(Dir, "reads.txt");
            var block = new FFileLog().CreateBlock(2);
            // Source names antenna 1 "Door", and Read defaults to antenna 1, so %AntName% renders
            // as Door.
            block.Init(Cfg("Filename", file, "Template", "%EPC% on %AntName%"), Lic("FileLog"), null);
            var src = Source(block);
            Send(src, Read(src, "E1"));
            // Stopping the writer waits for its queue to be written.
            block.OnDelete();
            // The rendered template comes after other comma-separated fields, so only the line's
            // end is compared.
            Assert.Contains(File.ReadAllLines(file), l => l.EndsWith(",Read,E1 on Door"));
        }

        [Fact]
        public void BlockRefusedByLicenceDoesNoWork()
        {
            var file = Path.Combine(Dir, "reads.txt");
            var block = new FFileLog().CreateBlock(2);
            // The predicate passes other plugins but not FileLog, so the block must not even
            // create the file.
            block.Init(Cfg("Filename", file, "Template", "%EPC%"), Lic("LogAdd", "MaskFilter"), null);
            var src = Source(block);
            Send(src, Read(src, "E1"));
            block.OnDelete();
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void MaskFilterRoutesByPrefixAndSuffix()
        {
            var cfg = Cfg();
            // Each row of the Masks array holds a Prefix and a Postfix; an empty side is not
            // checked.
            var masks = cfg.GetArr("Masks");
            foreach (var m in new[] { new[] { "e2 00", "" }, new[] { "", "ff" }, new[] { "AA", "BB" } })
            {
                var mask = masks.AddNew();
                mask.Set("Prefix", m[0]);
                mask.Set("Postfix", m[1]);
            }
            // Matches go to output 1 and all other reads go to output 0.
            var block = new FMaskFilter().CreateBlock(2);
            block.Init(cfg, Lic("MaskFilter"), null);
            Sink no = new Sink(), yes = new Sink();
            block.MapOutAdd(0, 3, 0, no.Put);
            block.MapOutAdd(1, 4, 0, yes.Put);
            var src = Source(block);
            // "e2 00" matches E2001, "ff" matches 12FF, and AA01BB meets both sides of the third
            // mask, while AA01CC fails its Postfix. So the test expects case and the space to be
            // ignored and both sides to be required.
            Send(src, new[] { "E2001", "12FF", "AA01BB", "AA01CC", "1234" }.Select(e => Read(src, e)).ToArray());
            Assert.Equal(new[] { "E2001", "12FF", "AA01BB" }, yes.Epcs);
            Assert.Equal(new[] { "AA01CC", "1234" }, no.Epcs);

            // With output 0 unlinked only matching reads go on.
            block.MapOutDel(0, 3, 0);
            // 5678 matches no mask and has no link to go to, so it is dropped and the count of no
            // stays at 2.
            Send(src, Read(src, "E2002"), Read(src, "5678"));
            Assert.Equal("E2002", yes.Epcs.Last());
            Assert.Equal(2, no.All.Length);

            // Output 0 unlinked before any read was sent.
            var fresh = new FMaskFilter().CreateBlock(5);
            fresh.Init(cfg, Lic("MaskFilter"), null);
            fresh.MapOutAdd(0, 3, 0, no.Put);
            fresh.MapOutAdd(1, 4, 0, yes.Put);
            fresh.MapOutDel(0, 3, 0);
            src = Source(fresh);
            Send(src, Read(src, "E2003"));
            Assert.Equal("E2003", yes.Epcs.Last());
        }

        [Fact]
        public void WebPostExportPostsRenderedRequest()
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped so
            // HttpListener can take that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            var http = new HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            try
            {
                var block = new FWebPostExport().CreateBlock(2);
                // TemplateHead is split into header lines; the test expects both headers despite
                // the blank line between them.
                block.Init(Cfg("Template", url + "tags/%EPC%", "TemplateHead", "X-Ant: %Antenna%\n\nContent-Type: text/plain\n", "TemplateBody", "epc=%EPC%"), Lic("WebPostExport"), null);
                var src = Source(block);
                // The listener starts waiting before the read is sent, so the block's POST is
                // accepted.
                var got = http.GetContextAsync();
                // Sent on antenna 2, so the X-Ant header should be "2".
                Send(src, Read(src, "E1", 2));
                Assert.True(got.Wait(5000));
                var req = got.Result.Request;
                Assert.Equal("POST", req.HttpMethod);
                Assert.Equal("/tags/E1", req.Url.AbsolutePath);
                Assert.Equal("2", req.Headers["X-Ant"]);
                Assert.Equal("text/plain", req.ContentType.Trim());
                Assert.Equal("epc=E1", new StreamReader(req.InputStream).ReadToEnd());
                // Closing the response lets the block's request finish, which is when it logs
                // success to the source reader.
                got.Result.Response.Close();
                Assert.True(SpinWait.SpinUntil(() => src.GetLogs().Any(l => l.EndsWith("WebPost Send OK")), 5000));
                block.OnDelete();
            }
            finally
            {
                // The listener is stopped even when an assertion fails.
                http.Stop();
            }
        }

        [Fact]
        public void LogAddAddsToReadersLog()
        {
            var block = new FLogAdd().CreateBlock(2);
            // The block writes the rendered text to the source reader's log; R7 and Door come from
            // the settings that Source uses.
            block.Init(Cfg("Template", "%EPC% at %ReaderName%/%AntName%"), Lic("LogAdd"), null);
            var src = Source(block);
            Send(src, Read(src, "E1"));
            Assert.Contains(src.GetLogs(), l => l.EndsWith("] E1 at R7/Door"));
        }

        [Fact]
        public void TagsOnlineGetAndClearReturnsGroupedReads()
        {
            var block = new FTagsOnline().CreateBlock(2);
            // %Date:HH:mm% renders 03:04 from the fixed DateRead that Read sets.
            block.Init(Cfg("Template", "%EPC%@%Antenna% %Date:HH:mm% %ReadCount%", "TimeoutMs", 60000), Lic("TagsOnline"), null);
            var src = Source(block);
            // E1 is sent on antenna 1 and then on antenna 2; its group renders antenna 2 with
            // ReadCount 1, so the group shows the values of its latest read.
            Send(src, Read(src, "E1", 1), Read(src, "E2", 1), Read(src, "E1", 2));
            var got = block.ExecProc("GetAndClear", new Dictionary<string, string>());
            Assert.Equal("OK", got["Result"]);
            // Apart from Result, keys hold one rendered row per EPC; the rows are sorted because
            // their order is not checked.
            Assert.Equal(new[] { "E1@2 03:04 1", "E2@1 03:04 1" }, got.Where(kv => kv.Key != "Result").Select(kv => kv.Value).OrderBy(v => v));
            // Only Result is left, because the first call cleared the groups.
            Assert.Single(block.ExecProc("GetAndClear", new Dictionary<string, string>()));

            // Without TimeoutMs no group is too old.
            block = new FTagsOnline().CreateBlock(3);
            block.Init(Cfg("Template", "%EPC%"), Lic("TagsOnline"), null);
            src = Source(block);
            Send(src, Read(src, "E3"));
            // Rows are keyed from "1".
            Assert.Equal("E3", block.ExecProc("GetAndClear", new Dictionary<string, string>())["1"]);
        }

        /// <summary>
        /// A value whose ToString signals Entered and then blocks until Go is set, which holds a
        /// render in progress; the 3 s limit keeps a failing test from hanging.
        /// </summary>
        class SlowText
        {
            public readonly ManualResetEventSlim Entered = new ManualResetEventSlim(), Go = new ManualResetEventSlim();

            public override string ToString()
            {
                Entered.Set();
                Go.Wait(3000);
                return "x";
            }
        }

        [Fact]
        public void TagsOnlineConcurrentGetAndClearRenderEachItsOwnRead()
        {
            var block = new FTagsOnline().CreateBlock(2);
            // %SrcObj:k% renders the ToString of the read's objectSource entry "k".
            block.Init(Cfg("Template", "%EPC% %SrcObj:k%", "TimeoutMs", 60000), Lic("TagsOnline"), null);
            var src = Source(block);
            var slow = new SlowText();
            var first = Read(src, "E1");
            first.objectSource = new Dictionary<string, object> { { "k", slow } };
            Send(src, first);
            var a = Task.Factory.StartNew(() => block.ExecProc("GetAndClear", new Dictionary<string, string>())["1"], TaskCreationOptions.LongRunning);
            // The first call is rendering E1 when the second call starts.
            Assert.True(slow.Entered.Wait(3000));
            var second = Read(src, "E2");
            second.objectSource = new Dictionary<string, object> { { "k", "y" } };
            Send(src, second);
            var b = Task.Factory.StartNew(() => block.ExecProc("GetAndClear", new Dictionary<string, string>())["1"], TaskCreationOptions.LongRunning);
            // Gives the second call time to run while the first is still blocked; whether it
            // finishes is not asserted.
            b.Wait(500);
            slow.Go.Set();
            // The first call must not pick up E2, and the second must not return E1 again.
            Assert.Equal("E1 x", a.Result);
            Assert.Equal("E2 y", b.Result);
        }

        (IFlowBlock, IRfidPortalReader, Sink) TimeFilter(params object[] cfg)
        {
            var block = new FTimeFilter().CreateBlock(2);
            block.Init(Cfg(cfg), Lic("TimeFilter"), null);
            var sink = new Sink();
            block.MapOutAdd(0, 3, 0, sink.Put);
            return (block, Source(block), sink);
        }

        [Fact]
        public void TimeFilterAbsolutePassesFirstReadAgainAfterTimeout()
        {
            var (block, src, sink) = TimeFilter("TimeoutMs", 1000, "IsAbsolute", true);
            // DateRead offsets of 0, 500 and 1500 ms with a 1000 ms timeout: the first read
            // passes, the 500 ms read falls within the timeout and is dropped, and the 1500 ms
            // read passes again. All of them are sent at once, so the absolute mode must go by
            // DateRead.
            var reads = new[] { 0, 500, 1500 }.Select(ms => { var r = Read(src, "E1"); r.DateRead = DateTime.Now.AddMilliseconds(ms); return r; }).ToList();
            // A different EPC has its own timing, so E2 passes.
            reads.Add(Read(src, "E2"));
            foreach (var r in reads)
                Send(src, r);
            Assert.Equal(new[] { reads[0], reads[2], reads[3] }, sink.All);
        }

        [Fact]
        public void TimeFilterRelativePassesFirstReadAfterSilence()
        {
            var (block, src, sink) = TimeFilter("TimeoutMs", 200, "IsAbsolute", false);
            // All three reads carry the same DateRead, so letting reads[2] through depends on the
            // real 300 ms pause being longer than the 200 ms timeout.
            var reads = new[] { Read(src, "E1"), Read(src, "E1"), Read(src, "E1") };
            Send(src, reads[0]);
            Send(src, reads[1]);
            Thread.Sleep(300);
            Send(src, reads[2]);
            Assert.Equal(new[] { reads[0], reads[2] }, sink.All);
        }

        [Fact]
        public void TimeFilterLastPassesLastReadAfterSilence()
        {
            // The TriggerType value for the last-read mode this test is named after.
            var (block, src, sink) = TimeFilter("TimeoutMs", 100, "TriggerType", "Последнее чтение");
            var reads = new[] { Read(src, "E1"), Read(src, "E1") };
            Send(src, reads);
            // Only the later of the two reads comes out, once 100 ms pass with no new read.
            Assert.Equal(new[] { reads[1] }, sink.Wait(1));
            block.OnDelete();
            // Deleting the block emits nothing more.
            Assert.Single(sink.All);
        }

        [Fact]
        public void TimeFilterWithoutOutputLinkDropsReadsUntilLinked()
        {
            foreach (var mode in new[] { new object[] { "IsAbsolute", true }, new object[] { "IsAbsolute", false }, new object[] { "TriggerType", "Последнее чтение" } })
            {
                var block = new FTimeFilter().CreateBlock(2);
                block.Init(Cfg(new object[] { "TimeoutMs", 100 }.Concat(mode).ToArray()), Lic("TimeFilter"), null);
                var src = Source(block);
                Send(src, Read(src, "E1"));
                // 400 ms is longer than the 100 ms timeout, so a read held by any mode would
                // already have been emitted.
                Thread.Sleep(400);
                var sink = new Sink();
                block.MapOutAdd(0, 3, 0, sink.Put);
                Send(src, Read(src, "E2"));
                // E1 was dropped rather than kept for the link that came later.
                Assert.Equal(new[] { "E2" }, sink.Wait(1).Select(r => r.Epc));
                block.OnDelete();
            }
        }
    }
}

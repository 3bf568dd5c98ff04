/*
 * Simulates an RFID reader plugin that takes its tag reads from commands instead of from hardware.
 * The factory builds one Demo reader per block id. Each reader starts a background thread in its
 * constructor. ExecProc queues "PutEpc" reads into a pipe, and that thread drains the pipe in
 * batches, building a TagReadInfo for each read whose port is mapped to an output and sending it
 * there. Init must run before Caption, since Caption reads the settings that Init stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using BRIVONEX.AsyncData;
using BRIVONEX.Settings;
using ExportPluginsTypes;
using System.Threading;

namespace ReaderDemo
{
	public class FDemo : ARfidPluginFabric
	{
		public FDemo ()
		{
			// When the static Inited flag is set, the embedded zip is not unpacked again.
			if(Inited)
				return;
			
			UncompressResources(typeof(FDemo).Assembly.GetManifestResourceStream ("ReaderDemo.Res.static.zip"));
		}


		public static bool Inited=false;
		public override IRfidPortalReader CreateReader (int BlockId)
		{
			return new Demo (BlockId);
		}
		public override string PluginName ()
		{
			return "Demo";
		}
	}

	public class Demo : ARfidPortalReader
	{
		private int BlockIndex;
		AsyncPipe<PostedRead> data=new AsyncPipe<PostedRead> ();
		ISettingsHolder settings;
		Thread readThread;
		Func<string,bool> lic;
		public Demo (int BlockId) 
		{
			BlockIndex=BlockId;
			// The thread starts at construction, before Init, so reads can be queued as soon as
			// the reader exists.
			readThread=new Thread(this.BgRead );
			readThread.IsBackground=true;
			readThread.Start ();
		}
		public override void Init (ISettingsHolder settings, Func<string,bool> licCheck, IFlowBlockController controller)
		{
			lic = licCheck;

			// Reads keys AntennaName1 to AntennaName4 into ant[0] to ant[3], with defaults such as
			// "Antenna 1".
			for (int i = 1; i <= 4; i++) 
			{
				ant [i - 1] = settings.Get<string> ("AntennaName" + i, ("Antenna " + i));

			}

			settings.Update ();

			this.settings = settings;
		}

		public override int BlockId ()
		{
			return BlockIndex;
		}

		public override Dictionary<string, string> ExecProc(string cmdName, Dictionary<string, string> p)
		{
			if (cmdName == "PutEpc")
			{
				// A disabled reader drops the read but still answers OK.
				if (!enabled)
				{
					OnLog("Reader disabled");
				}
				else
				{
					// A missing key or a non-numeric Port throws here, before the read is queued.
					data.Push(new PostedRead() { EPC = p["EPC"], Port = int.Parse(p["Port"]) });
				}
				return new Dictionary<string, string>() { { "Result", "OK" } };
			}

			throw new NotSupportedException(cmdName);
		}
		void BgRead()
		{
			// Loops for the life of the process, handling one batch from PopAll per pass while
			// holding rootlock.
			for (; ; )
			{
				var arr = data.PopAll();
				OnLog("OnTags");
				lock (rootlock)
				{
					ProcessData(arr);
				}
			}
		}
		void ProcessData(PostedRead[] reads)
		{
			foreach (var r in reads)
			{
				var port = r.Port;
				if (IsMappedOut(port ))
				{
					TagReadInfo info = new TagReadInfo();
					info.DateRead = DateTime.Now;
					// For example, a read posted on port 0 is reported as antenna 1.
					info.AntennaPort = port + 1;//current port: output 0 is antenna 1
					info.ReaderBlockId = BlockIndex;
					info.Rssi = double.NaN;
					info.Epc = r.EPC;
					info.ReadCount = 1;
					info.Tid = "";
					info.reader = this;
					SendToOut(port, info);
				}
			
			}
			// Sends are flushed once per batch, not once per tag.
			FlushSend();
		}

		public override bool IsAlive()
		{
			return true;
		}

		public override void ReconnectReader()
		{
			OnLog("Reconnect");
			RunState = RunStates.Stopped;
		}

		private class PostedRead
		{
			public string EPC;
			public int Port;
		}

		public override void StopReader()
		{
			OnLog("Stop");
		}
		public override int MaxGpo()
		{
			return 4;
		}

		public override void PulseGpo(int GpoId)
		{
			// Any id above MaxGpo's 4 is reported as unsupported, and both branches only log.
			if (GpoId > MaxGpo())
				OnLog("Unsupported Gpo index! GPO" + GpoId);
			else
				OnLog("PulseGpo" + GpoId);
		}

		public override string Caption()
		{
			return settings.Get<string > ("Name", "Unknown");
		}

		public override int InCount()
		{
			return 0;
		}

		public override int OutCount()
		{
			return 4;
		}
	}
}

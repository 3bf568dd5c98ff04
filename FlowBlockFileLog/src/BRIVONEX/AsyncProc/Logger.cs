/*
 * Queues timestamped, numbered log lines from any thread and appends them to a text file from one
 * background thread. Add pushes lines into a bounded AsyncPipe, which Process enumerates. Stop
 * needs a prior Start; it drains the pipe, sets the shared ThreadStopped flag and joins the
 * writer.
 */
using System;
using System.IO;
using System.Threading;
using BRIVONEX.AsyncData;
using BRIVONEX.Settings;
namespace BRIVONEX.AsyncProc
{
    class Logger
    {
        Thread saverThread = null;
        AsyncPipe<string> logs = new AsyncPipe<string>(1000);
        string FileName = "full_read_log.txt";
        string DefaultGroup = "";
        /// <summary>
        /// Add increments this atomically, so indexes are unique across threads and the first entry
        /// gets 1.
        /// </summary>
        int LogIndex = 0;
        bool ThreadStopped = true;

        public Logger() { }

        public Logger(string filename, string defaultGroup)
        {
            FileName = filename;
            DefaultGroup = defaultGroup;
        }

        public Logger(SettingsHolder settings, string defaultGroup)
        {
            FileName = settings.Get<string>("logsPath", "log.txt");
            DefaultGroup = defaultGroup;
        }

        public void Start()
        {
            if (saverThread != null)
                return;
            Add("LogWriter", "Started");
            ThreadStopped = false;
            saverThread = new Thread(Process);
            saverThread.Name = "LoggingThread: " + DefaultGroup;
            saverThread.IsBackground = true;
            saverThread.Start();
        }

        public void Add(string Group, string Log)
        {
            int ind = Interlocked.Increment(ref LogIndex);
            // The fields are date, time, ten-thousandths of a second, index, group and message,
            // joined by commas.
            logs.Push(System.DateTime.Now.ToString("dd.MM.yyyy,HH:mm:ss,ffff,") + ind.ToString() + "," + Group + "," + Log);
        }

        public void AddAndFail(string Group, string Log)
        {
            Add(Group, Log);
            Stop();
            throw new Exception(Group + ":" + Log);
        }

        public void Add(string Log)
        {
            Add(DefaultGroup, Log);
        }

        public void Stop()
        {
            // The order matters: the pipe is drained first, then the flag is set and a final
            // "Stopped" line is pushed. That line gives the writer one more entry to reach its
            // stop check before Join waits for it.
            logs.WaitForClear();
            ThreadStopped = true;
            Add("LogWriter", "Stopped");
            saverThread.Join();
        }

        void Process()
        {
            while (!ThreadStopped)
            {
                try
                {
                    foreach (var el in logs)
                    {
                        // The file is reopened in append mode for each line, so nothing stays open
                        // between writes.
                        using (StreamWriter myFile = new StreamWriter(FileName, true))
                        {
                            myFile.WriteLine(el);
                        }
                        if (ThreadStopped && logs.Count == 0)
                            break;
                        Thread.Sleep(1);
                    }
                }
                catch (Exception e)
                {
                    // A failure is logged back into the pipe, and writing is retried after a
                    // one-second pause.
                    Add("LogWriter", e.Message);
                    Thread.Sleep(1000);
                }
            }
        }
    }
}

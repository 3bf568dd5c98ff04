/*
 * Keeps the latest log lines, each prefixed with the time it was added, behind a lock on the list;
 * All returns a copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RfidNavigator
{
    public class LogsHolder
    {
        private int maxLogs;
        private List<string> data = new List<string>();

        public LogsHolder(int max)
        {
            maxLogs = max;
        }

        public List<string> All()
        {
            lock (data)
            {
                return data.ToList();
            }
        }

        public void Add(string Msg)
        {
            lock(data)
            {
                data.Add(DateTime.Now.ToString("HH:mm:ss.fff")+"] "+Msg);
                // Trimming happens once the count reaches the limit, so at most max-1 lines are
                // kept: with a limit of 100, the 100th add drops the oldest and leaves 99.
                if (data.Count >= maxLogs)
                data.RemoveAt(0);
            }
        }
    }
}

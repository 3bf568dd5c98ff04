/*
 * Holds the SDK's exception type, an antenna power pair and FrameStream, the per-command mailbox
 * between the receive thread and the command methods. PutFrame files each incoming frame under a
 * command derived from the frame and wakes any waiters. The two Get methods block on one command's
 * queue up to a timeout. ClearAns empties a queue before a new send, so a waiter sees only fresh
 * answers.
 */
using ObbeRen.api;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace ObbeRen.sdk
{
    public class RfidException : Exception
    {
        /// <summary>
        /// Callers branch on this value rather than the message; the reader loops, for example,
        /// treat EmptyRead differently from every other cause.
        /// </summary>
        public readonly FailType Fail;

        internal RfidException(FailType fail) : base("RfidException - " + fail) { Fail = fail; }
        internal RfidException(Exception reason, FailType fail) : base("RfidException - " + fail, reason) { Fail = fail; }
        internal RfidException(string reason, FailType fail) : base("RfidException - " + fail + "(" + reason + ")") { Fail = fail; }
    }

    public class AntPower
    {
        /// <summary>
        /// Set by GetPowers from ReadPowerDbm; SetupReader writes 0 for an antenna whose setting is
        /// "off".
        /// </summary>
        public double Power;
        public byte Number;
    }

    internal class FrameStream
    {
        /// <summary>
        /// The dictionary lock covers only lookup and creation. Each queue is then locked on its
        /// own and used as the monitor for Wait and Pulse.
        /// </summary>
        public Dictionary<Command, Queue<byte[]>> data = new Dictionary<Command, Queue<byte[]>>();

        public int ID = new Random().Next();
        public void PutFrame(byte[] frame)
        {
            lock (data)
            {
                // The key is the byte at offset 4 minus one. Example: a byte of 0x11 files the
                // frame under the Command whose value is 0x10.
                Command cmd = (Command)(frame[4] - 0x01);
                if (!data.ContainsKey(cmd))
                    data[cmd] = new Queue<byte[]>();
                var Queue = data[cmd];
                lock (Queue)
                {
                    // A queue nobody drains is emptied once it holds more than 500 frames, so it
                    // never holds more than 501.
                    if (Queue.Count > 500)
                        Queue.Clear();
                    Queue.Enqueue(frame);
                    System.Threading.Monitor.PulseAll(Queue);
                }
            }
        }

        public byte[] GetFrameSingleAns(Command cmd, TimeSpan waitTime)
        {
            Queue<byte[]> Queue;
            lock (data)
            {
                if (!data.ContainsKey(cmd))
                    data[cmd] = new Queue<byte[]>();
                Queue = data[cmd];
            }
            lock (Queue)
            {
                // Waits once. A pulse from ClearAns, which leaves the queue empty, ends the wait
                // early and makes the method return null.
                if (Queue.Count == 0)
                    Monitor.Wait(Queue, waitTime);
                if (Queue.Count == 0)
                    return null;

                var ret = Queue.Dequeue();
                // Later answers for the same command are discarded, so the next call waits for a
                // fresh one.
                Queue.Clear();
                return ret;
            }
        }

        public byte[] GetFrameNextAns(Command cmd, TimeSpan waitTime)
        {
            Queue<byte[]> Queue;
            lock (data)
            {
                if (!data.ContainsKey(cmd))
                    data[cmd] = new Queue<byte[]>();
                Queue = data[cmd];
            }
            lock (Queue)
            {
                if (Queue.Count == 0)
                    Monitor.Wait(Queue, waitTime);
                if (Queue.Count == 0)
                    return null;

                var ret = Queue.Dequeue();
                return ret;
            }
        }

        /// <summary>
        /// Does nothing for a command that never had a queue. The pulse wakes current waiters,
        /// which then find the queue empty and return null.
        /// </summary>
        public void ClearAns(Command cmd)
        {
            Queue<byte[]> Queue;
            lock (data)
            {
                if (!data.ContainsKey(cmd))
                    return;
                Queue = data[cmd];
            }
            lock (Queue)
            {
                Queue.Clear();
                Monitor.PulseAll(Queue);
            }
        }
    }

}

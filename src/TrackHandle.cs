/*
 * Times one event: Start starts the platform stopwatch, and Stop (or Dispose, when not stopped yet)
 * puts the elapsed milliseconds into the table and hands the uid and table to the callback once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Xamarin.InsightsCore
{
    internal class TrackHandleReadyEventArgs : EventArgs
    {
        public readonly string Uid;
        public readonly IDictionary<string, string> Table;

        public TrackHandleReadyEventArgs(string uid, IDictionary<string, string> table)
        {
            Uid = uid;
            Table = table;
        }
    }

    internal class TrackHandle : ITrackHandle
    {
        readonly string uid;
        readonly IDictionary<string, string> table;
        readonly TrackHandleReadyEvent ready;
        readonly IStopwatch stopwatch = Device.PlatformServices.GetStopwatch();
        bool stopped;

        public TrackHandle(string uid, IDictionary<string, string> table, TrackHandleReadyEvent ready)
        {
            this.uid = uid;
            this.table = table ?? new Dictionary<string, string>();
            this.ready = ready;
        }

        public IDictionary<string, string> Data
        {
            get { return table; }
        }

        public void Start()
        {
            stopwatch.Restart();
        }

        public void Stop()
        {
            if (stopped)
                return;
            stopped = true;
            stopwatch.Stop();
            table[Resources.TrackStrings.TrackTime.Key] = stopwatch.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture);

            if (ready != null)
                ready(this, new TrackHandleReadyEventArgs(uid, table));
        }

        public void Dispose()
        {
            Stop();
        }
    }
}

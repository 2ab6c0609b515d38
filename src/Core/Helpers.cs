/*
 * Small process-wide helpers: console logging, Unix-millisecond clocks, random picks, packing a
 * process number and a counter into one 64-bit instance id, clock-based unique ids, parsing of
 * --Name=Value options and listing of local IPv4 addresses.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ET
{
    public static class Log
    {
        private static void Write(string level, string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {message}");

        public static void Debug(string message) => Write("DEBUG", message);

        public static void Info(string message) => Write("INFO", message);

        public static void Warning(string message) => Write("WARN", message);

        public static void Error(string message) => Write("ERROR", message);

        public static void Error(Exception e) => Write("ERROR", e.ToString());
    }

    public static class TimeHelper
    {
        public static long ServerNow() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Integer division truncates, e.g. 1999 ms gives 1.
        /// </summary>
        public static long ClientNowSeconds() => ServerNow() / 1000;

        public static string FormatTime(long milliseconds, string format) => DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).LocalDateTime.ToString(format);
    }

    public static class RandomGenerator
    {
        /// <summary>
        /// From min up to, not including, max.
        /// </summary>
        public static int RandomNumber(int min, int max) => Random.Shared.Next(min, max);

        /// <summary>
        /// An empty array throws IndexOutOfRangeException, since Next(0) returns 0.
        /// </summary>
        public static T RandomArray<T>(T[] array) => array[Random.Shared.Next(array.Length)];
    }

    /// <summary>
    /// Process in bits 48 and up, a value below them.
    /// </summary>
    public struct InstanceIdStruct
    {
        private const long ValueMask = (1L << 48) - 1;

        public int Process { get; set; }
        public long Value { get; set; }

        public InstanceIdStruct(long id)
        {
            // E.g. id (1 << 48) | 5 splits into Process 1 and Value 5.
            this.Process = (int)(id >> 48);
            this.Value = id & ValueMask;
        }

        public InstanceIdStruct(int process, long value)
        {
            this.Process = process;
            this.Value = value;
        }

        /// <summary>
        /// Value is masked so its high bits cannot reach Process; only the low 16 bits of Process
        /// survive the shift.
        /// </summary>
        public long ToLong() => ((long)this.Process << 48) | (this.Value & ValueMask);
    }

    public class IdGenerater
    {
        public static IdGenerater Instance { get; } = new();

        private long lastId;
        // Scene instance ids use their small config ids as values, so generated ones start above.
        private long instanceValue = 1L << 32;

        /// <summary>
        /// Ids stored in the database: from the clock, so they stay unique across restarts.
        /// </summary>
        public long GenerateId()
        {
            lock (this)
            {
                // The clock sets a floor and a counter breaks ties: at 1000 ms the floor is
                // 100000, and a second call in the same millisecond returns 100001; more than 100
                // calls in one millisecond run ahead of the clock but keep increasing.
                this.lastId = Math.Max(this.lastId + 1, TimeHelper.ServerNow() * 100);
                return this.lastId;
            }
        }

        /// <summary>
        /// The zone goes in bits 52 and up, ORed over a clock-based id.
        /// </summary>
        public long GenerateUnitId(int zone) => ((long)zone << 52) | this.GenerateId();

        public long GenerateInstanceId()
        {
            // Interlocked gives concurrent callers distinct values; the first returned value is
            // 2^32 + 1 under this process's number.
            return new InstanceIdStruct(Options.Instance.Process, System.Threading.Interlocked.Increment(ref this.instanceValue)).ToLong();
        }
    }

    public enum AppType
    {
        Server,
        Watcher,
    }

    public class Options
    {
        public static Options Instance { get; set; } = new();

        public AppType AppType { get; set; }
        public int Process { get; set; } = 1;
        public int CreateScenes { get; set; }

        /// <summary>
        /// Arguments of the form --Name=Value.
        /// </summary>
        public static Options Parse(string[] args)
        {
            Options options = new();
            // "--Process=2" becomes "Process" and "2"; splitting into at most two parts lets a
            // value contain '='. Arguments without '=' are skipped, unknown names are ignored and
            // bad values throw from Enum.Parse or int.Parse.
            foreach (string[] pair in args.Select(a => a.TrimStart('-').Split('=', 2)).Where(p => p.Length == 2))
            {
                switch (pair[0])
                {
                    case nameof(AppType):
                        options.AppType = Enum.Parse<AppType>(pair[1]);
                        break;
                    case nameof(Process):
                        options.Process = int.Parse(pair[1]);
                        break;
                    case nameof(CreateScenes):
                        options.CreateScenes = int.Parse(pair[1]);
                        break;
                }
            }
            return options;
        }
    }

    public static class NetworkHelper
    {
        public static string[] GetAddressIPs()
        {
            // No interface filter is applied, so loopback addresses are included.
            return NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString()).ToArray();
        }
    }
}

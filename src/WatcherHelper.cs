using System.Diagnostics;
using System.Linq;

namespace ET.Server
{
    public static class WatcherHelper
    {
        public static bool IsThisMachine(string ip, string[] selfAddresses)
        {
            return ip == "127.0.0.1" || ip == "0.0.0.0" || selfAddresses.Contains(ip);
        }

        /// <summary>
        /// Starts this program again, from the same folder, as the server of one process.
        /// </summary>
        public static Process StartProcess(int processId, int createScenes = 0)
        {
            string arguments = $"App.dll --AppType=Server --Process={processId} --CreateScenes={createScenes}";
            Log.Info($"watcher starts: dotnet {arguments}");
            return Process.Start(new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false });
        }
    }
}

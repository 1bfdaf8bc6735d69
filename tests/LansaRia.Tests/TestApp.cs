using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using BusinessProxy;
using LansaRia;
using ZENTERIXLocalTaf;
using Xunit;

// The program's state is static (App.dataCenter, the log file): the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LansaRia.Tests
{
    /// <summary>
    /// Starts the program once, as App.Main does, with the business stand-in listening on its pipe.
    /// DataCenter's constructor touches its HwndSource field, whose type needs WPF's PresentationCore,
    /// which Linux lacks; nothing else does. So the DataCenter is made without its constructor, its
    /// field initializers are set by hand, and the real init() runs.
    /// </summary>
    public static class TestApp
    {
        public const int clientType = 7;
        public static readonly string folder = Path.Combine(Path.GetTempPath(), "LansaRia.Tests-" + Guid.NewGuid().ToString("N"));
        public static PipeRequestReader business;
        public static string logFile;

        static TestApp()
        {
            // logMsg fixes its file on its first call, from ApplicationData (XDG_CONFIG_HOME here).
            string config = Directory.CreateDirectory(Path.Combine(folder, "config")).FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            logFile = config + "\\ZenterixPc\\log\\" + DateTime.Now.ToString("yyyy_MM_dd") + "\\LansaRia_-Type-" + clientType + ".LOG";

            string pipeName = "LansaRia.Tests-" + Guid.NewGuid().ToString("N");
            business = new PipeRequestReader(pipeName);
            Task connected = Task.Run(business.waitForConnection);
            App.startArgs = new StartArgs() { lUid = 100, iHyAudioClientType = clientType, sPipeName = pipeName };

            DataCenter dataCenter = (DataCenter)RuntimeHelpers.GetUninitializedObject(typeof(DataCenter));
            dataCenter.userMgr = new UsersManager();
            dataCenter.EvrParam = new InitAudioEvr();
            dataCenter.pushStreamName = "";
            App.dataCenter = dataCenter;
            dataCenter.init();
            connected.Wait(5000);
        }

        public static DataCenter start()
        {
            return App.dataCenter;
        }

        public static bool waitFor(Func<bool> done, int ms = 10000)
        {
            for (int waited = 0; !done(); waited += 50)
            {
                if (waited >= ms)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public static string readLog()
        {
            try
            {
                return File.ReadAllText(logFile);
            }
            catch (FileNotFoundException)
            {
                // Not written yet, or just moved to .back by logMsg.
                return "";
            }
        }
    }
}

/*
 * Starts the process: parses the optional uid, client type and pipe name into the static
 * startArgs, builds the shared DataCenter, runs its init() and then blocks in the WPF dispatcher
 * loop. Other classes reach both statics through App, so they are set before any of them runs.
 */
using System;
using System.Windows.Threading;

namespace LansaRia
{
    /// <summary>
    /// 启动参数：&lt;uid&gt; &lt;clientType&gt; &lt;pipeName&gt;
    /// </summary>
    public class StartArgs
    {
        public Int64 lUid;
        public int iHyAudioClientType;
        public string sPipeName;
    }

    /// <summary>
    /// 程序入口。业务进程以 uid、客户端类型和管道名启动本进程
    /// </summary>
    public class App
    {
        /// <summary>
        /// 启动参数，无参数启动时为null
        /// </summary>
        public static StartArgs startArgs = null;

        /// <summary>
        /// 数据中心
        /// </summary>
        public static DataCenter dataCenter = null;

        [STAThread]
        static void Main(string[] args)
        {
            // Without arguments startArgs stays null, and PipeProxy.Connect then skips the pipe.
            if (args.Length > 0)
            {
                startArgs = new StartArgs()
                {
                    lUid = Int64.Parse(args[0]),
                    iHyAudioClientType = int.Parse(args[1]),
                    sPipeName = args[2]
                };
            }
            dataCenter = new DataCenter();
            dataCenter.init();
            //进程的消息循环
            Dispatcher.Run();
        }
    }
}

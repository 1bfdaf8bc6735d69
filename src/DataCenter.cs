/*
 * Holds the objects the rest of the client reaches through App.dataCenter: the media engine proxy
 * and its event sink, the business handler, the pipe proxy with its two event classes, the hook
 * manager and the UsersManager that tracks room members. init builds them in a fixed order and
 * connects the pipe last, so the getters return null until it has run. Push state lives here too:
 * EvrParam flags bHasInitEvr when assigned, and createPushStreamName derives the stream name once
 * from pushStreamInfo until UsersManager clears it. The static logMsg appends lines to a
 * size-rotated file from pool threads.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows;

using ZENTERIXLocalTaf;

using System.Threading;
using System.Windows.Interop;

namespace LansaRia
{
    /// <summary>
    /// 数据中心。全局数据类均有其管理
    /// </summary>
    public class DataCenter
    {
        /// <summary>
        /// 主窗口句柄
        /// </summary>
        private HwndSource _hWndMain = null;

        /// <summary>
        /// 管道代理类，主要用作与此进程的业务代理类通讯
        /// </summary>
        private LansaRia.Func.PipeProxy _pipeProxy = null;

        /// <summary>
        /// 管道业务回调类
        /// </summary>
        private PipeBusinessEvent _pipeBusinessEvent = null;

        /// <summary>
        /// 服务器push事件的回调类
        /// </summary>
        private PipeServerPushEvent _pipeServerPushEvent = null;

        /// <summary>
        /// 推流信息，这是临时数据
        /// </summary>
        public ZENTERIXLocalTaf.StreamInfo pushStreamInfo = null;

        private HYMediaEngineProxy _hyMediaEngineProxy = null;

        #region 事件回调相关

        /// <summary>
        /// 业务处理类，处理业务相关的逻辑
        /// </summary>
        private BusinessAction _business = null;

        /// <summary>
        /// 语音sdk事件的回调类
        /// </summary>
        private AudioEngineEvent _mediaEngineEvent = null;
        #endregion 事件回调相关

        #region  其它数据变量
        //当用户的按键策略是按键才讲话，其状态数据
        public bool bPressKeyToSpeakingState = false;

        //用户配置的按键值
        public ZENTERIXLocalTaf.KeyBoardKeys keyToSpeaking;
        /// <summary>
        /// UsersManager.pushStream and subscribeStream send nothing to the business handler while
        /// this is false.
        /// </summary>
        public bool bSdkInitOk = false; //初始化sdk 完成。默认false为初始化。
        public bool bPushStreamOk = false; //是否推流成功
        public bool bSDKReadToPush = false; //是否可推流了。
        #endregion 其它数据变量

        #region 用户流列表类
        /// <summary>
        /// 数据存储的线程锁
        /// </summary>
        private object lockDataObj = new object();

        /// <summary>
        /// 存储主播的推流数据。主观
        /// </summary>
        private ZENTERIXLocalTaf.InitAudioEvr _evrParam = new ZENTERIXLocalTaf.InitAudioEvr();

        /// <summary>
        /// 用于记录当前的推流流名，不一定是上面中的三个信息。
        /// </summary>
        private string _pushStreamName = "";

        /// <summary>
        /// 维护当前在房间的所有主播和观众的相关信息。所有的信息都是以信息包中的下发为主,这是全局变量
        /// </summary>
        public UsersManager userMgr = new UsersManager();

        /// <summary>
        /// 鼠标钩子管理类
        /// </summary>
        private hookMgr _hkMgr = null;

        #endregion 用户流列表类

        #region 日志函数
        /// <summary>
        /// Serializes file access among the pool-thread writers that logMsg queues.
        /// </summary>
        static object logFileLockObj = new object();
        /// <summary>
        /// Empty until the first queued write builds the path, so the date folder comes from the
        /// first logged message and stays the same when the day rolls over.
        /// </summary>
        static string fileName = "";
        /// <summary>
        /// 日志函数
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void logMsg(string format, params object[] args)
        {
            // Any failure while building the line, including a string.Format error, is swallowed
            // by the empty catch, so a bad message is dropped rather than thrown to the caller.
            try
            {
                // Frame 0 is logMsg itself, so frame 1 is its caller; without debug symbols the
                // file name is empty and the line number 0, giving "(0) :init".
                StackFrame[] frames = new StackTrace(true).GetFrames();
                string msg = "";
                if (frames.Length >= 1)
                {
                    msg = (frames.Length > 1) ? frames[1].GetFileName() + "(" + frames[1].GetFileLineNumber() + ") :" + frames[1].GetMethod().Name : "";
                }
                //获取精确的时间  UTC到本地时间的转换 
                DateTime time = DateTime.Now.ToLocalTime();
                // Parts are not zero-padded: a time of 09:05:03.007 is written as 9:5:3.7.
                string timestr = time.Year + "-" + time.Month + "-" + time.Day + " " + time.Hour + ":" + time.Minute + ":" + time.Second + "." + time.Millisecond + " TeamVoice: Pid=" + Process.GetCurrentProcess().Id + " Tid =" + Thread.CurrentThread.ManagedThreadId + ":" + msg + "  ==>>> ";

                timestr = timestr + format;

                // The caller's text is joined into the format string, so any literal { or } in it
                // must be doubled or Format throws and the line is lost.
                var s = string.Format(timestr, args);

                // The lock serializes writers but does not order them, so lines from
                // near-simultaneous calls can land out of call order. The captured time also names
                // the folder on the first write.
                ThreadPool.QueueUserWorkItem(obj =>
                {
                    try
                    {
                        Monitor.Enter(logFileLockObj);

                        try
                        {
                            if (fileName.Length == 0)
                            {
                                fileName = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                                // Example path:
                                // %AppData%\ZenterixPc\log\2024_03_01\LansaRia_-Type-2.LOG, using
                                // the client type from the start arguments.
                                fileName = fileName + "\\ZenterixPc\\log\\" + time.ToString("yyyy_MM_dd");
                                if (!Directory.Exists(fileName))
                                {
                                    Directory.CreateDirectory(fileName);
                                }
                                fileName += "\\LansaRia_";
                                // startArgs can be null early in startup; the file then gets the
                                // fixed -Type-defaul suffix instead of the client type.
                                if (App.startArgs != null)
                                {
                                    fileName += "-Type-" + App.startArgs.iHyAudioClientType + ".LOG";
                                }
                                else
                                {
                                    fileName += "-Type-defaul.LOG";
                                }
                            }


                            try
                            {
                                // FileInfo.Length throws when the file does not exist yet; the
                                // outer catch absorbs that and AppendText then creates the file.
                                FileInfo f = new FileInfo(fileName);
                                // 5242880 bytes is 5 × 1024 × 1024; a file past that is rotated
                                // before this line is appended.
                                if (f != null && f.Length > 5242880) //5M
                                {
                                    // A failed rotation is ignored and the line still goes to the
                                    // current, oversized file.
                                    try
                                    {
                                        // At most two older files are kept: with a .back present,
                                        // File.Replace moves the log to .back and the old .back to
                                        // .back.back (deleted first if it exists); otherwise the
                                        // log is renamed to .back. Either way fileName is then
                                        // gone and AppendText starts a fresh file.
                                        if (File.Exists(string.Format("{0}.back", fileName)))
                                        {
                                            if (File.Exists(string.Format("{0}.back.back", fileName)))
                                            {
                                                File.Delete(string.Format("{0}.back.back", fileName));
                                            }
                                            File.Replace(fileName, string.Format("{0}.back", fileName), string.Format("{0}.back.back", fileName), true);
                                        }
                                        else
                                            File.Move(fileName, string.Format("{0}.back", fileName));
                                    }
                                    catch
                                    {

                                    }
                                }
                            }
                            catch
                            {

                            }

                            using (StreamWriter w = File.AppendText(fileName))
                            {
                                w.WriteLine(s);
                                w.Close();
                            }

                        }
                        catch (Exception Ex)
                        {
                            Console.WriteLine(Ex.Message);
                        }

                        finally
                        {
                            // Released in finally so a failed write cannot leave later queued
                            // writes blocked.
                            Monitor.Exit(logFileLockObj);
                        }
                    }
                    catch (Exception E)
                    {
                        Console.WriteLine(E.Message);
                    }
                }
                );
            }
            catch
            {
            }
        }
        #endregion 日志函数

        /// <summary>
        /// 初始化数据中心
        /// </summary>
        public void init()
        {
            if (App.startArgs != null)
            {
                logMsg(string.Format("===================初始化开始 {0}==========================", App.startArgs.lUid));
            }
            else
            {
                logMsg("===================初始化开始==========================");
            }
            // Order: engine proxy, its event sink (init called), hook manager, business handler
            // (init called), pipe proxy and both pipe event objects; Connect runs only after all
            // of these are assigned.
            _hyMediaEngineProxy = new HYMediaEngineProxy();


            _mediaEngineEvent = new AudioEngineEvent();
            _mediaEngineEvent.init();

            _hkMgr = new hookMgr();

            _business = new BusinessAction();
            _business.init();
            _pipeProxy = new LansaRia.Func.PipeProxy();

            _pipeBusinessEvent = new PipeBusinessEvent();
            _pipeServerPushEvent = new PipeServerPushEvent();
            pipeProxy.Connect();
            logMsg("===================初始化完成==========================");
        }

        #region 数据变量 属性

        /// <summary>
        /// 主窗口
        /// </summary>
        public HwndSource hWndMain
        {
            get { return _hWndMain; }
            set { _hWndMain = value; }
        }

        /// <summary>
        /// 管道代理类
        /// </summary>
        public LansaRia.Func.PipeProxy pipeProxy
        {
            get { return _pipeProxy; }
        }

        /// <summary>
        /// push事件的回调类
        /// </summary>
        public PipeBusinessEvent pipeBusinessEvent { get { return _pipeBusinessEvent; } }

        /// <summary>
        /// 服务器push事件的回调类
        /// </summary>
        public PipeServerPushEvent PipeServerPushEvent { get { return _pipeServerPushEvent; } }
        #endregion 数据变量 属性

        #region 推流相关

        /// <summary>
        /// bool类型，返回true表示调用了初始化avr过了,
        /// </summary>
        public bool bHasInitEvr { get; set; }

        /// <summary>
        /// 主播初始化avr参数,,默认调用notifyInitEvr,根据初始化参数：设置推流点/sdk 的stream_name/用户uid_grp_id/,然后创建流
        /// </summary>
        public ZENTERIXLocalTaf.InitAudioEvr EvrParam
        {
            get { return _evrParam; }
            // Any assignment, even of the same object, marks the parameters initialized; the
            // default object created with the field never does, so bHasInitEvr stays false until a
            // caller sets EvrParam.
            set { _evrParam = value; bHasInitEvr = true; }
        }
        #endregion 推流相关

        /// <summary>
        /// 语音SDK的服务类
        /// </summary>
        public HYMediaEngineProxy mediaEngineProxy
        {
            get { return _hyMediaEngineProxy; }
        }
        /// <summary>
        /// 业务处理类，处理业务相关的逻辑
        /// </summary>
        public BusinessAction business
        {
            get { return _business; }
        }

        /// <summary>
        /// 语音sdk事件的回调类
        /// </summary>
        public AudioEngineEvent mediaEngineEvent
        {
            get { return _mediaEngineEvent; }
        }

        /// <summary>
        /// 加载配置文件数据。
        /// </summary>
        public ZENTERIXLocalTaf.AudioOp audioParam { get; set; }

        /// <summary>
        /// 管理鼠标钩子
        /// </summary>
        public LansaRia.hookMgr hkMgr
        {
            get { return _hkMgr; }
        }

        /// <summary>
        /// 属性。推流名字
        /// </summary>
        public string pushStreamName
        {
            get { return _pushStreamName; }
            // UsersManager.stopStream and stopAllStream reset this to empty, which lets
            // createPushStreamName build a fresh name on its next call.
            set { _pushStreamName = value; }
        }

        /// <summary>
        /// 产生推流名字。如果当前没有则创建
        /// </summary>
        public void createPushStreamName()
        {
            // Keeps a name that is set; only a null or empty name is replaced.
            if(!string.IsNullOrEmpty(pushStreamName))
            {
                return;
            }
            // Needs pushStreamInfo set, else a NullReferenceException reaches the caller. The "N"
            // format gives 32 hex digits without hyphens, so a base name "room" yields "room-"
            // followed by 32 hex characters.
            _pushStreamName = pushStreamInfo.sStreamName + "-" + System.Guid.NewGuid().ToString("N");
            DataCenter.logMsg("生成流名称：{0}", _pushStreamName);
        }
    }
}

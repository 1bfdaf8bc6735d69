/*
 * Sends requests one way to the business process over the named pipe from the start arguments.
 * Connect() must run first to create the writer; ReqBusiness then writes each request as two
 * length-prefixed strings, its type name and its XML. Failures are logged, not thrown.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Xml.Serialization;

namespace LansaRia.Func
{
    /// <summary>
    /// 管道代理类，与启动本进程的业务进程通讯
    /// </summary>
    public class PipeProxy
    {
        /// <summary>
        /// 写管道的线程锁
        /// </summary>
        private object lockDataObj = new object();

        private BinaryWriter _writer = null;

        /// <summary>
        /// 连接业务进程监听的管道，最多等3秒。连不上只记日志，程序照常启动
        /// </summary>
        public void Connect()
        {
            try
            {
                if (App.startArgs == null)
                {
                    DataCenter.logMsg("没有启动参数，不连接管道");
                    return;
                }
                NamedPipeClientStream pipe = new NamedPipeClientStream(".", App.startArgs.sPipeName, PipeDirection.Out);
                // Waits up to 3000 ms; on timeout the catch logs it and _writer stays null.
                pipe.Connect(3000);
                _writer = new BinaryWriter(pipe);
                DataCenter.logMsg("管道已连接：{0}", App.startArgs.sPipeName);
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 Connect  =>{0}", E.ToString());
            }
        }

        /// <summary>
        /// 向业务进程发送请求：类型名，然后是其字段的XML
        /// </summary>
        /// <param name="req"></param>
        public void ReqBusiness(object req)
        {
            // The lock keeps the two strings of one request adjacent when several threads send at
            // once.
            Monitor.Enter(lockDataObj);

            try
            {
                // The XML is built before any write, so a serialization failure leaves no lone
                // type name in the pipe.
                StringWriter xml = new StringWriter();
                new XmlSerializer(req.GetType()).Serialize(xml, req);
                _writer.Write(req.GetType().Name);
                _writer.Write(xml.ToString());
                _writer.Flush();
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 ReqBusiness /req={0}  =>{1}", req, E.ToString());
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
        }
    }
}

/*
 * Wraps the SDK proxy held by the data center with logging: init() records in bSdkInitOk whether
 * the SDK started, pushStream publishes this client's stream and subscribeStream joins each listed
 * stream. SDK exceptions are caught and logged instead of reaching the caller.
 */
using System;
using System.Collections.Generic;

namespace LansaRia
{
    /// <summary>
    /// 业务处理类，处理业务相关的逻辑
    /// </summary>
    public class BusinessAction
    {
        /// <summary>
        /// 初始化语音sdk，成功后才可推拉流
        /// </summary>
        public void init()
        {
            try
            {
                // A false result leaves bSdkInitOk as it was; only success sets it, and nothing
                // here clears it.
                if (App.dataCenter.mediaEngineProxy.init())
                {
                    App.dataCenter.bSdkInitOk = true;
                }
                DataCenter.logMsg("初始化sdk：bSdkInitOk={0}", App.dataCenter.bSdkInitOk);
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 init  =>{0}", E.ToString());
            }
        }

        /// <summary>
        /// 推流
        /// </summary>
        /// <param name="streamName"></param>
        public void pushStream(string streamName)
        {
            try
            {
                App.dataCenter.mediaEngineProxy.publishStream(streamName);
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 pushStream /streamName={0}  =>{1}", streamName, E.ToString());
            }
        }

        /// <summary>
        /// 拉流
        /// </summary>
        /// <param name="sInfo"></param>
        public void subscribeStream(List<UserStreamInfo> sInfo)
        {
            foreach (UserStreamInfo info in sInfo)
            {
                // The try sits inside the loop, so one failed join is logged and the remaining
                // streams are still joined; an empty list joins nothing.
                try
                {
                    App.dataCenter.mediaEngineProxy.joinStream(info.streamName);
                }
                catch (Exception E)
                {
                    DataCenter.logMsg(" 异常 subscribeStream /uid={0},streamName={1}  =>{2}", info.lUid, info.streamName, E.ToString());
                }
            }
        }
    }
}

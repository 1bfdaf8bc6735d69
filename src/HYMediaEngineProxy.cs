/*
 * Forwards each call one-to-one to the static voice SDK, so the rest of the program goes through
 * one instance held by the data center. Nothing here checks state or catches exceptions; callers
 * such as BusinessAction handle failures.
 */
using System;
using HYMediaEngine;

namespace LansaRia
{
    /// <summary>
    /// 语音SDK的服务类，把调用转给SDK
    /// </summary>
    public class HYMediaEngineProxy
    {
        /// <summary>
        /// 初始化SDK，成功返回true
        /// </summary>
        public bool init()
        {
            return MediaEngine.init();
        }

        /// <summary>
        /// 以此流名发布本客户端的流
        /// </summary>
        public void publishStream(string streamName)
        {
            MediaEngine.publishStream(streamName);
        }

        /// <summary>
        /// 加入(拉)此流名的流
        /// </summary>
        public void joinStream(string streamName)
        {
            MediaEngine.joinStream(streamName);
        }

        /// <summary>
        /// 控制用户数据流走不走mixture
        /// </summary>
        public void muteAudioByUid(Int64 uid, bool bMute)
        {
            // Acts per remote uid, unlike SetInputMute, which covers this client's own captured
            // input.
            MediaEngine.muteAudio(uid, bMute);
        }

        /// <summary>
        /// 控制用户采集数据是否送往下层
        /// </summary>
        public void SetInputMute(bool bMute)
        {
            MediaEngine.setInputMute(bMute);
        }

        /// <summary>
        /// 停止推流，关闭麦克风
        /// </summary>
        public void closeMic()
        {
            MediaEngine.closeMic();
        }

        /// <summary>
        /// 停止拉流
        /// </summary>
        public void leaveVideoStream(string streamName)
        {
            MediaEngine.leaveStream(streamName);
        }
    }
}

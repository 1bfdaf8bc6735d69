/*
 * Bridges the voice SDK's stream-state notification into the user registry: init() subscribes, and
 * each notification marks the named stream's user active or inactive. updateUidAudioStreamState
 * separately stores a playing or stopped state on the uid's entry in the registry's uid-keyed map.
 */
using System;
using HYMediaEngine;
using ZENTERIXLocalTaf;

namespace LansaRia
{
    /// <summary>
    /// 语音sdk事件的回调类
    /// </summary>
    public class AudioEngineEvent
    {
        /// <summary>
        /// 注册sdk的流状态通知
        /// </summary>
        public void init()
        {
            // Calling init() again would add a second handler, so each notification would be
            // handled twice.
            MediaEngine.onStreamState += onStreamState;
        }

        /// <summary>
        /// 收到流状态通知，更新该流用户的活动状态
        /// </summary>
        private void onStreamState(string streamName, bool bSound)
        {
            App.dataCenter.userMgr.setStreamActiveByStreamName(streamName, bSound);
        }

        /// <summary>
        /// 记录用户的音流状态
        /// </summary>
        public void updateUidAudioStreamState(Int64 uid, string streamName, AudioStreamState state)
        {
            try
            {
                UserStreamManager member;
                // An unknown uid changes nothing; streamName is only used in the log.
                if (App.dataCenter.userMgr.getAllUserStreamInfo().TryGetValue(uid, out member))
                {
                    member.StreamState = state;
                }
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 updateUidAudioStreamState /uid={0},streamName={1},state={2}  =>{3}",
                    uid, streamName, state, E.ToString());
            }
        }
    }
}

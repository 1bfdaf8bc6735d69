/*
 * Tracks one room member's audio stream and keeps it alive. A ManualReset event encodes liveness
 * inversely: signaled means not live, unsignaled means live; SetUserIsActive switches it under a
 * per-member lock, and IsUserIsActive reads it by timing a wait. startKeepLiving runs a
 * pool-thread loop that, whenever the event is signaled, re-pushes a presenter's stream or
 * re-subscribes an audience member's, backing off from 1500 ms toward 8000 ms. clear stops that
 * loop, marks the stream not live and closes the mic or leaves the stream; UsersManager calls it
 * before dropping a member.
 */
using ZENTERIXLocalTaf;
using System;
using System.Collections.Generic;
using System.Threading;

namespace LansaRia
{
    /// <summary>
    /// 用户信息类
    /// </summary>
    public class UserStreamInfo
    {
        /// <summary>
        /// Name and id start as empty and 0; updateStreamInfo later replaces them only with a
        /// non-empty name or a non-zero id.
        /// </summary>
        public UserStreamInfo(Int64 uid, string sNick, string sName = "", Int64 lId = 0, bool mute = false)
        {
            lUid = uid;
            streamName = sName;
            streamId = lId;
            nick = sNick;
            bMute = mute;
        }

        public string streamName;
        public Int64 lUid;
        public Int64 streamId;
        public string nick;
        public bool bMute;
    }

    /// <summary>
    /// 用户流管理类-备用
    /// </summary>
    public class UserStreamManager
    {
        #region 外部接口函数

        /// <summary>
        /// 是否是发布者
        /// </summary>
        public Boolean isPresenter
        {
            get { return _bPresenter; }
        }

        /// <summary>
        /// 用户数据
        /// </summary>
        public UserStreamInfo streamInfo = null;


        #region 定时判断观众主播白活跃状态线程
        /// <summary>
        /// The loop checks this at the top of each pass and again after a signaled wait, so a stop
        /// takes effect within about half a second unless the loop is in one of its sleeps.
        /// </summary>
        private Boolean _bKeepLiving = false;
        private Boolean bThreadActive = false;//启动线程是否已激活

        /// <summary>
        /// 启动保活线程。
        /// </summary>
        public void startKeepLiving()
        {
            _bKeepLiving = true;

            // While a loop is queued or running, a repeat call only sets _bKeepLiving again and
            // the existing loop carries on.
            if (bThreadActive)
                return;
            bThreadActive = true;

            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback
            (
               ( state) =>
               {
                   // The first sleep gives a push or subscribe issued just before this call time
                   // to report the stream live before the loop would retry it.
                   System.Threading.Thread.Sleep(tryTickCount);

                   while (_bKeepLiving)
                   {
                       try
                       {
                           // While live the event stays unsignaled and this wait times out every
                           // 500 ms, so the loop idles; a signaled event returns at once and
                           // triggers a retry.
                           if (!streamStateEvent.WaitOne(500))
                           {
                               continue;
                           }
                           if (_bKeepLiving)
                           {
                               if (_bPresenter)
                               {
                                   DataCenter.logMsg(" 主播推流状态异常，重新推流，{0}({1}),{2}",
                                       this._nick, this._lUid, streamInfo.streamName);
                                   App.dataCenter.business.pushStream(streamInfo.streamName);

                                   // Runs in steps of 100 up to tryTickCount (15 passes at 1500)
                                   // and leaves as soon as a wait times out, meaning
                                   // SetUserIsActive(true) has reset the event.
                                   for (int i = 0; i < tryTickCount; i += 100)
                                   {
                                       //新版本，收到状态通知时会修改streamStateEvent
                                       if (!streamStateEvent.WaitOne(500))
                                       {//已收到新状态，跳出检测
                                           break;
                                       }
                                   }

                               }
                               else
                               {
                                   List<UserStreamInfo> info = new List<UserStreamInfo>();
                                   info.Add(this.streamInfo);

                                   DataCenter.logMsg(" 拉观众流状态异常，重新拉流，{0}({1}),{2}", this._nick, this._lUid, streamInfo.streamName);
                                   
                                   App.dataCenter.business.subscribeStream(info);
                                   for (int i = 0; i < tryTickCount; i += 100)
                                   {
                                       //新版本，收到状态通知时会修改streamStateEvent
                                       if (!streamStateEvent.WaitOne(500))
                                       {//已收到新状态，跳出检测
                                           break;
                                       }
                                   }
                               }
                               
                               // Each retry adds 500 ms: 1500, 2000, … 8000, where 8000 > 8000
                               // fails and growth stops. The value is never lowered here, so after
                               // recovery a later retry still waits the grown delay.
                               if (tryMaxTickCount > tryTickCount)
                                   tryTickCount += 500;

                               System.Threading.Thread.Sleep(tryTickCount);
                           }
                       }
                       catch (Exception E)
                       {
                           DataCenter.logMsg(" 异常 startKeepLiving[QueueUserWorkItem] /uid={0},nick={1},bPresenter={2}.=>{3}",
                               this._lUid, this._nick, this._bPresenter,E.ToString());

                           System.Threading.Thread.Sleep(1000); //出异常至少等1秒在进行下次检测
                       }

                   }
                   // Lets a later startKeepLiving queue a new loop.
                   bThreadActive = false;
               }
           ));
        }

        /// <summary>
        /// 停止保活线程。
        /// </summary>
        private void stopKeepLiving()
        {
            _bKeepLiving = false;
        }
        #endregion 定时判断观众主播白活跃状态线程

        /// <summary>
        /// 存储incrementlist的线程锁
        /// </summary>
        private object lockDataObj = new object();

        /// <summary>
        /// Starts signaled, so a new member counts as not live until SetUserIsActive(true) resets
        /// it. ManualReset keeps the state for every waiter instead of one wait consuming the
        /// signal.
        /// </summary>
        System.Threading.EventWaitHandle streamStateEvent = new System.Threading.EventWaitHandle(true, System.Threading.EventResetMode.ManualReset);

        private int tryTickCount = 1500;//第一次尝试时间
        private int tryMaxTickCount = 8000;//最长尝试时间，时间越长，此参数值可以更大。未验证：时间长了会不会有其它问题

        public UserStreamManager(Int64 uid, string nick, Boolean bPresenter, bool bMute)
        {
            this._lUid = uid;
            this._nick = nick;
            streamInfo = new UserStreamInfo(uid, nick, "", 0, bMute);
            this._bPresenter = bPresenter;
        }

        private Int64 _lUid = 0;
        private string _nick = "";
        private bool _bPresenter;

        private AudioStreamState _streamState = AudioStreamState.StreamStoped;

        private Boolean _bIsLiving = false;

        /// <summary>
        /// 判断用户流在活动状态的标记。为true时表示用户流正在工作。
        /// </summary>
        /// <param name="timeOut"></param>
        /// <returns></returns>
        public bool IsUserIsActive(int timeOut = 5)
        {
            // The wait takes no lock: SetUserIsActive must be able to set the event meanwhile.
            try
            {
                // A live stream leaves the event unsignaled, so the wait runs its full timeout and
                // true is returned; a non-live stream returns false at once. The default 5 blocks
                // about 5 ms when live; -1 blocks until the stream is marked not live and then
                // returns false.
                if (timeOut == -1)
                {
                    return !streamStateEvent.WaitOne();//永久
                }
                else
                {
                    return !streamStateEvent.WaitOne(timeOut);
                }
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 IsUserIsActive /uid={0},nick={1},bPresenter={2}.=>{3}",
                    this._lUid, this._nick, this._bPresenter, E.ToString());
            }
            return false;
        }
        /// <summary>
        /// 设置用户流是否在工作。true为正在工作，false为接收不到声音。
        /// </summary>
        public void SetUserIsActive(Boolean state)
        {
            // In the calls shown, UsersManager already holds its own lock when it gets here, so
            // the order is manager lock, then this member lock.
            Monitor.Enter(lockDataObj);

            try
            {
                // Only a real change touches the event, _bIsLiving and the mute call; the log and
                // the updateUidAudioStreamState report below run on every call, repeats included.
                if (state != this._bIsLiving)
                {
                    if (state)
                    {
                        streamStateEvent.Reset();
                        _bIsLiving = true;

                        App.dataCenter.mediaEngineProxy.muteAudioByUid(_lUid, streamInfo.bMute);

                        // The logged streamState is the StreamState property value, which this
                        // method does not change.
                        DataCenter.logMsg("更新用户状态：lUid={0},sStreamName={1},streamState={2},bMute={3},bIsLiving={4}",
                            this._lUid, streamInfo.streamName, this._streamState, streamInfo.bMute, this._bIsLiving);
                    }
                    else
                    {
                        streamStateEvent.Set();
                        _bIsLiving = false;
                    }
                }

                DataCenter.logMsg("设置用户流状态是否在活动状态，{0}({1}),state={2}", _nick, _lUid, state);
                App.dataCenter.mediaEngineEvent.updateUidAudioStreamState(this._lUid, streamInfo.streamName, state?AudioStreamState.StreamPlaying:AudioStreamState.StreamStoped);
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 SetUserIsActive /uid={0},nick={1},bPresenter={2}.=>{3}",
                    this._lUid, this._nick, this._bPresenter, E.ToString());
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
        }

        //设置用户每人音量值
        public void SetUserVolumeValue(int iVolume)
        {
            try
            {
                UserVolume user = new UserVolume();
                user.lUid = this._lUid;
                user.iVolume = iVolume;
                // The volume is only sent as a UserVolume request over the pipe; nothing is stored
                // on this object.
                App.dataCenter.pipeProxy.ReqBusiness(user);
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 SetUserVolumeValue /uid={0},nick={1},bPresenter={2}.=>{3}",
                    this._lUid, this._nick, this._bPresenter, E.ToString());
            }
        }

        /// <summary>
        /// 更新此用户的流信息
        /// </summary>
        /// <param name="sName"></param>
        /// <param name="lId"></param>
        public void updateStreamInfo(string sName, Int64 lId, bool bMute)
        {
            try
            {
                // Zero id and empty name mean keep the current value, while bMute is always
                // overwritten. A null name throws at Length after the id is stored, so that call
                // changes the id but not the mute flag.
                if (lId != 0)
                {
                    streamInfo.streamId = lId;
                }
                if (sName.Length > 0)
                {
                    streamInfo.streamName = sName;
                }
                streamInfo.bMute = bMute;
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 updateStreamInfo/uid={0},nick={1},bPresenter={2},sName={3},lId={4},bMute={5}.=>{6}",
                    this._lUid, this._nick, this._bPresenter,sName,lId,bMute,E.ToString());
            }
        }

        public Int64 UID
        {
            get { return _lUid; }
        }

        /// <summary>
        /// 是否在音流状态，默认为闭流状态
        /// </summary>
        public AudioStreamState StreamState
        {
            get { return _streamState; }
            set { _streamState = value; }
        }

        #endregion 外部接口函数

        /// <summary>
        /// 停止流信息，不包括推拉流
        /// </summary>
        public void clear()
        {
            try
            {
                // Stopping the loop first means it rechecks _bKeepLiving and skips a retry when it
                // sees the event signaled next.
                stopKeepLiving();
                SetUserIsActive(false);

                if (isPresenter)
                {
                    DataCenter.logMsg("停止推流 ：{0}({1}),{2}", _nick, _lUid, streamInfo.streamName);
                    // Re-enters UsersManager's lock; clear is reached from removeUser and
                    // stopStream on the thread already holding it, and Monitor is reentrant.
                    App.dataCenter.userMgr.SetUserIsActive(App.dataCenter.EvrParam.lUid, false);
                    
                    //stop pushStream
                    App.dataCenter.mediaEngineProxy.closeMic();
                    
                }
                else
                {
                    DataCenter.logMsg("停止拉观众流：{0}({1}),{2}", _nick, _lUid, streamInfo.streamName);
                    //stop subscribeStream
                    App.dataCenter.mediaEngineProxy.leaveVideoStream(streamInfo.streamName);
                }
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 clear /uid={0},nick={1},bPresenter={2}.=>{3}",
                    this._lUid, this._nick, this._bPresenter, E.ToString());
            }
        }


        /// <summary>
        /// 判断用户流管理保持生命状态的标记
        /// </summary>
        /// <returns></returns>
        public bool isKeepLiving()
        {
            // Reports the requested state, not whether the loop thread is still running: after
            // stopKeepLiving it is false even while the loop finishes its pass.
            return _bKeepLiving;
        }
    }    
}

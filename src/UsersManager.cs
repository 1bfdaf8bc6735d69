/*
 * Keeps the room's members in a dictionary keyed by uid, each entry a UserStreamManager, and
 * routes stream control through them. Every method takes lockDataObj; several call each other or
 * come back in through UserStreamManager.clear while holding it, which relies on Monitor being
 * reentrant on one thread. pushStream and subscribeStream mark their targets not live, start
 * keep-alive loops and then call the business handler, but only once DataCenter.bSdkInitOk is
 * true. stopStream and stopAllStream run clear on a member before removing it. Exceptions are
 * logged and swallowed, so callers see false, null or no effect instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace LansaRia
{
    /// <summary>
    /// 用户的流管理类
    /// </summary>
    public class UsersManager
    {
        #region 外部接口函数

        /// <summary>
        /// 添加，不存在则添加
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="nick"></param>
        /// <param name="bPresenter"></param>
        public void addUser(Int64 uid, string nick, Boolean bPresenter, bool bMute)
        {
            // A uid already present is left as is: the nick, presenter flag and mute from this
            // call are ignored and its keep-alive state stays.
            Monitor.Enter(lockDataObj);

            try
            {
                if (!_MemberStreamInfo.ContainsKey(uid))
                {
                    _MemberStreamInfo[uid] = new UserStreamManager(uid, nick, bPresenter, bMute);
                    
                }
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 addUser /uid={0},nick={1},bPresenter={2},bMute={3}.=>{4}",
                    uid,nick,bPresenter,bMute, E.ToString());
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
        }

        /// <summary>
        /// 删除用户
        /// </summary>
        /// <param name="uid"></param>
        public void removeUser(Int64 uid)
        {
            Monitor.Enter(lockDataObj);

            // clear runs before Remove so the loop stops and the mic or stream closes while the
            // entry still exists. An unknown uid throws KeyNotFoundException at the indexer and is
            // only logged. Unlike stopStream, DataCenter.pushStreamName is not reset here.
            try
            {
                //需调用remov user部同时清空数据
                _MemberStreamInfo[uid].clear();
                _MemberStreamInfo.Remove(uid);
            }
            catch(Exception E)
            {
                DataCenter.logMsg(" 异常 removeUser /uid={0}.=>{1}",
                    uid, E.ToString());
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
        }



        /// <summary>
        /// 更新用户的流信息，如果uid为0则跟据sStreamName或者lStreamId来修该
        /// </summary>
        /// <param name="uid">当uid为0时匹配sStreamName或者lStreamId，唯一性</param>
        /// <param name="stremName"></param>
        /// <param name="streamid"></param>
        public void updateMemberStreamInfo(Int64 uid, string streamName, Int64 streamid, bool bMute)
        {
            // With uid 0 every member whose stored name equals streamName or whose id equals
            // streamid is updated, not just the first. Ids start at 0 and names empty, so e.g.
            // members A (id 0) and B (id 7) with a call of name "s", id 0: A takes name "s" and
            // keeps id 0; B is left alone unless its name is already "s".
            if (uid == 0)
            {//根据流名和流ID修改
                Monitor.Enter(lockDataObj);

                try
                {
                    foreach (KeyValuePair<Int64, UserStreamManager> de in _MemberStreamInfo)
                    {
                        if (de.Value.streamInfo.streamName == streamName || de.Value.streamInfo.streamId == streamid)
                        {
                            de.Value.updateStreamInfo(streamName, streamid,bMute);
                        }
                    }
                }
                catch (Exception E)
                {
                    DataCenter.logMsg(" 异常 updateMemberStreamInfo /uid={0},streamName={1},streamid={2},bMute={3}.=>{4}",
                        uid, streamName, streamid,bMute, E.ToString());
                }
                finally
                {
                    Monitor.Exit(lockDataObj);
                }
            }
            else
            {
                Monitor.Enter(lockDataObj);

                try
                {
                    //根据uid修改
                    if (_MemberStreamInfo.ContainsKey(uid))
                    {
                        // An unknown uid is skipped without a log line.
                        _MemberStreamInfo[uid].updateStreamInfo(streamName, streamid,bMute);
                    }
                }
                catch (Exception E)
                {
                    DataCenter.logMsg(" 异常 updateMemberStreamInfo /uid={0},streamName={1},streamid={2},bMute={3}.=>{4}",
                        uid, streamName, streamid, bMute, E.ToString());
                }
                finally
                {
                    Monitor.Exit(lockDataObj);
                }
            }
        }
        /// <summary>
        /// Keeps the member's current mute flag by reading it for the four-argument overload, which
        /// re-enters lockDataObj on this thread. An unknown uid throws at the indexer and is only
        /// logged, so uid 0 reaches the name-or-id match here only when a member with uid 0 exists.
        /// </summary>
        public void updateMemberStreamInfo(Int64 uid, string streamName, Int64 streamid)
        {
            Monitor.Enter(lockDataObj);

            try
            {    
                //根据uid修改
                updateMemberStreamInfo(uid, streamName, streamid, _MemberStreamInfo[uid].streamInfo.bMute);
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 updateMemberStreamInfo /uid={0},streamName={1},streamid={2}.=>{3}",
                    uid, streamName, streamid, E.ToString());
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
        }
        /// <summary>
        /// 根据uid取流信息
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        public UserStreamInfo getStreamInfoByUid(Int64 uid)
        {
            Monitor.Enter(lockDataObj);

            try
            {
                if (_MemberStreamInfo.ContainsKey(uid))
                {
                    // UserStreamInfo is a class, so this is the member's own object: the caller
                    // sees live values and any field it changes is stored.
                    return _MemberStreamInfo[uid].streamInfo;
                }
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 getStreamInfoByUid /uid={0}.=>{1}",
                    uid, E.ToString());
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
            return null;
        }


        /// <summary>
        /// 根据参数设置为不活动状态,是多人还是内容主播队，是否包含自己。true包含
        /// </summary>
        /// <param name="bContentPresenter"></param>
        public void setAllUserIsNoActive(bool bContentPresenter)
        {
            Monitor.Enter(lockDataObj);

            try
            {
                // Audience members are always set not live; presenters only when bContentPresenter
                // is true. The member-level call skips the mute reapply that SetUserIsActive(uid,
                // true) adds.
                foreach (KeyValuePair<Int64, UserStreamManager> de in _MemberStreamInfo)
                {
                    if (!de.Value.isPresenter)
                    {//普通用户
                        de.Value.SetUserIsActive(false);
                    }
                    else
                    {
                        if (bContentPresenter && de.Value.isPresenter)
                        {//只更改内容主播
                            de.Value.SetUserIsActive(false);
                        }
                    }
                }
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 setAllUserIsNoActive /bContentPresenter={0}.=>{1}",
                    bContentPresenter, E.ToString());
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
        }

        /// <summary>
        /// 取得所有用户流的信息类
        /// </summary>
        /// <returns></returns>
        public Dictionary<Int64, UserStreamManager> getAllUserStreamInfo()
        {
            Monitor.Enter(lockDataObj);

            try
            {
                // Returns the live dictionary, not a copy, and the lock is released on return; a
                // caller enumerating it is not covered by lockDataObj and must not overlap
                // addUser, removeUser or stopStream, which change it.
                return _MemberStreamInfo;
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 getAllUserStreamInfo /.=>{0}",
                    E.ToString());
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
            return null;
        }
        /// <summary>
        /// 设置指定用户名是否工作正常的状态
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="bActive"></param>
        public void setStreamActiveByStreamName(string streamName, bool bActive)
        {
            Monitor.Enter(lockDataObj);

            try
            {
                // Only the first match is changed; the uid-level SetUserIsActive is used so that
                // turning a stream live also reapplies its mute setting.
                foreach (KeyValuePair<Int64, UserStreamManager> de in _MemberStreamInfo)
                {
                    if (de.Value.streamInfo.streamName == streamName)
                    {
                        SetUserIsActive(de.Key, bActive);

                        break;
                    }
                }
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 setStreamActiveByStreamName /streamName={0},bActive={1},=>{2}",
                    streamName, bActive,E.ToString());
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
        }
        /// <summary>
        /// 设置指定用户名是否工作正常的状态
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="bActive"></param>
        public void setStreamActiveByStreamId(Int64 streamId, bool bActive)
        {
            Monitor.Enter(lockDataObj);

            try
            {
                // Ids start at 0, so passing 0 hits the first member, in enumeration order, whose
                // id was never set.
                foreach (KeyValuePair<Int64, UserStreamManager> de in _MemberStreamInfo)
                {
                    if (de.Value.streamInfo.streamId == streamId)
                    {
                        SetUserIsActive(de.Key, bActive);

                        break;
                    }
                }
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 setStreamActiveByStreamName /streamId={0},bActive={1},=>{2}",
                    streamId, bActive, E.ToString());
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
        }

        /// <summary>
        /// 取得用户是否活着
        /// </summary>
        /// <param name="uid">0时将在添加</param>
        /// <param name="lId"></param>
        /// <param name="timeOut"></param>
        /// <returns></returns>
        public bool isUserStreamActive(Int64 uid, int timeOut = 5)
        {
            UserStreamManager member = null;
            Monitor.Enter(lockDataObj);

            try
            {
                if (_MemberStreamInfo.ContainsKey(uid))
                {
                    member = _MemberStreamInfo[uid];
                }
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 isUserStreamActive /uid={0},timeOut={1},=>{2}",
                    uid, timeOut, E.ToString());
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }

            // Waits outside the lock, so the stream-state notification can mark the member
            // inactive meanwhile.
            return member != null && member.IsUserIsActive(timeOut);
        }
        /// <summary>
        /// 取得用户保活标志
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="lId"></param>
        /// <returns></returns>
        public bool isKeepLiving(Int64 uid)
        {
            Monitor.Enter(lockDataObj);

            try
            {
                if (_MemberStreamInfo.ContainsKey(uid))
                {
                    // An unknown uid gives false, the same as a member whose loop was stopped.
                    return _MemberStreamInfo[uid].isKeepLiving();
                }
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 isKeepLiving /uid={0},=>{1}",
                    uid, E.ToString());
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }

            return false;
        }

        /// <summary>
        /// 是否为活动的主播身份。false为观众。
        /// </summary>
        /// <param name="uid">0时将在添加</param>
        /// <returns></returns>
        public bool UserIsPresenter(Int64 uid)
        {
            Monitor.Enter(lockDataObj);

            try
            {
                if (_MemberStreamInfo.ContainsKey(uid))
                {
                    // The flag is the one given to addUser; an unknown uid reads as audience.
                    return _MemberStreamInfo[uid].isPresenter;
                }
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 UserIsPresenter /uid={0},=>{1}",
                    uid, E.ToString());
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }

            return false;
        }

        /// <summary>
        /// 这个函数是为了检测收到的包是否跟当前的用户的流名一致。用于判断是否需要更新。
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="sStreamName"></param>
        /// <returns></returns>
        public bool checkNeedUpdate(Int64 uid, string sStreamName, bool bMute)
        {
            Monitor.Enter(lockDataObj);

            try
            {
                if (_MemberStreamInfo.ContainsKey(uid))
                {
                    // True means the packet already matches: stored name and mute both equal the
                    // incoming ones. An unknown uid returns false, the same answer as a mismatch.
                    return (_MemberStreamInfo[uid].streamInfo.streamName == sStreamName && _MemberStreamInfo[uid].streamInfo.bMute == bMute);
                }
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 checkNeedUpdate /uid={0},sStreamName={1},bMute={2} =>{3}",
                    uid, sStreamName, bMute, E.ToString());
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
            return false;
        }
        /// <summary>
        /// 设置用户是否说话活动的。
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="state"></param>
        public void SetUserIsActive(Int64 uid, bool state)
        {
            Monitor.Enter(lockDataObj);

            try
            {
                if (_MemberStreamInfo.ContainsKey(uid))
                {
                    // Mute is reapplied on every true call, even for a member already live; on a
                    // real change the member has already called muteAudioByUid itself, so other
                    // users get that call twice.
                    _MemberStreamInfo[uid].SetUserIsActive(state);

                    if (state)
                    {//设置为活动才更新禁麦状态和音量
                        // For this client's own presenter stream, only input mute applies: the
                        // member's bMute decides whether capture is muted.
                        if (_MemberStreamInfo[uid].isPresenter && (uid == App.dataCenter.EvrParam.lUid))
                        {
                            //主播本身的流状态静音只能控制用户采集数据是否送往下层
                            App.dataCenter.mediaEngineProxy.SetInputMute(_MemberStreamInfo[uid].streamInfo.bMute);
                        }
                        else
                        {
                            //控制用户数据流走不走mixture
                            App.dataCenter.mediaEngineProxy.muteAudioByUid(uid, _MemberStreamInfo[uid].streamInfo.bMute);
                        }
                    }
                }
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 SetUserIsActive /uid={0},state={1},=>{2}",
                    uid, state, E.ToString());
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
        }

        /// <summary>
        /// 推流名字发生改变的时候调用
        /// </summary>
        public void pushStream()
        {
            DataCenter.logMsg(" 准备推流。bSdkInitOk ={0},推流名：{1}", App.dataCenter.bSdkInitOk,
                App.dataCenter.pushStreamName);

            // Without SDK init the call only logs; nothing here keeps the request, so pushStream
            // has to be called again once bSdkInitOk is true.
            if (App.dataCenter.bSdkInitOk)
            {
                // SetUserIsActive takes the lock itself. Marking the own uid not live signals its
                // event, so the keep-alive loop treats the stream as down until the engine reports
                // it live; the loop's initial sleep gives this push time to do that.
                try
                {
                     //声波判断开始时先设置为不说话
                    SetUserIsActive(App.dataCenter.EvrParam.lUid, false);
                    Monitor.Enter(lockDataObj);

                    try
                    { 
                        // A keep-alive loop needs the own uid to be in the dictionary; the push is
                        // sent either way.
                        if (_MemberStreamInfo.ContainsKey(App.dataCenter.EvrParam.lUid))
                        {
                            _MemberStreamInfo[App.dataCenter.EvrParam.lUid].startKeepLiving();
                        }
                        // Pushes under DataCenter.pushStreamName as it stands; this method does
                        // not create the name.
                        App.dataCenter.business.pushStream(App.dataCenter.pushStreamName);
                    }
                    finally
                    {
                        Monitor.Exit(lockDataObj);
                    }
                }
                catch (Exception E)
                {
                    DataCenter.logMsg(" 异常 pushStream  =>{0}", E.ToString());
                }
            }
        }

        /// <summary>
        /// 拉流
        /// </summary>
        /// <param name="streamName"></param>
        public void subscribeStream(List<UserStreamInfo> sInfo)
        {
            // Both strings collect comma-terminated lists for the logs, e.g. nicks A and B give
            // "A,B,".
            string sNick = ""; //日志调试使用
            string streamName = ""; //日志调试使用
            List<UserStreamInfo> lstInfo = new List<UserStreamInfo>();
            Monitor.Enter(lockDataObj);
            try
            {
                foreach (UserStreamInfo info in sInfo)
                {
                    sNick += info.nick + ",";
                    streamName += info.streamName + ",";

                    // Members already kept alive are skipped, since their loop retries on its own;
                    // only their mute flag is synced. Uids not in the dictionary are still
                    // subscribed, but get no keep-alive loop because startKeepLiving needs an
                    // entry.
                    if (!_MemberStreamInfo.ContainsKey(info.lUid) || !_MemberStreamInfo[info.lUid].isKeepLiving())
                    {
                        lstInfo.Add(info);
                    }
                    else
                    {
                        DataCenter.logMsg(" 用户已在流管理中，不需要再添加。bSdkInitOk ={0},sNick={1},streamName={2}",
                            App.dataCenter.bSdkInitOk, sNick, streamName);

                        // The flag is stored and sent only when it differs, so repeating an
                        // identical list makes no engine calls for these members.
                        if (_MemberStreamInfo[info.lUid].streamInfo.bMute != info.bMute)
                        {
                            _MemberStreamInfo[info.lUid].streamInfo.bMute = info.bMute;
                            App.dataCenter.mediaEngineProxy.muteAudioByUid(info.lUid, info.bMute);
                        }
                    }
                }
                if (lstInfo.Count > 0)
                {
                    DataCenter.logMsg(" 准备拉流。bSdkInitOk ={0},sNick={1},streamName={2}",
                    App.dataCenter.bSdkInitOk, sNick, streamName);

                    // If the SDK is not ready the filtered list is dropped; nothing here keeps it
                    // for a later retry.
                    if (App.dataCenter.bSdkInitOk)
                    {
                        // Each target is marked not live before its loop starts, so after the
                        // loop's initial sleep it re-subscribes any stream not yet reported live.
                        foreach(UserStreamInfo info in lstInfo)
                        {
                            //声波判断开始时先设置为不说话
                            SetUserIsActive(info.lUid,false);
                            if(_MemberStreamInfo.ContainsKey(info.lUid))
                            {
                                _MemberStreamInfo[info.lUid].startKeepLiving();
                            }
                        }
                        App.dataCenter.business.subscribeStream(lstInfo);
                    }
                }
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 pushStream  =>{0}", E.ToString());
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
        }

        /// <summary>
        /// 停止流
        /// </summary>
        /// <param name="streamName"></param>
        public void stopStream(Int64 uid)
        {
            Monitor.Enter(lockDataObj);

            try
            {
                // An unknown uid is ignored. clear runs before Remove so the loop stops and the
                // mic or stream closes while the entry still exists.
                if (_MemberStreamInfo.ContainsKey(uid))
                {
                    //关闭已打开的数据流
                    _MemberStreamInfo[uid].clear();
                    _MemberStreamInfo.Remove(uid);

                    // Clearing the client's own push name lets createPushStreamName build a new
                    // one for the next push.
                    if(uid == App.dataCenter.EvrParam.lUid)
                    {
                        App.dataCenter.pushStreamName = "";
                    }
                }
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 stopStream /uid={0}  =>{1}",
                    uid, E.ToString());
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
        }

        public void stopAllStream()
        {
            Monitor.Enter(lockDataObj);

            try
            {
                App.dataCenter.pushStreamName = "";

                // Removes the first key on each pass instead of using foreach, because stopStream
                // changes the dictionary and a foreach over a Dictionary throws once it is
                // modified. stopStream re-enters the lock held here.
                while(this._MemberStreamInfo.Count > 0)
                {
                    this.stopStream(this._MemberStreamInfo.ElementAt(0).Key);
                }
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 stopAllStream  =>{0}", E.ToString());
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
        }

        //设置指定uid的用户音量
        public void SetUserVolumeValue(Int64 lUid, int iVolume)
        {
            Monitor.Enter(lockDataObj);

            try
            {
                // Unknown uids are ignored; for a known one the volume request goes over the pipe.
                if (_MemberStreamInfo.ContainsKey(lUid))
                {
                    _MemberStreamInfo[lUid].SetUserVolumeValue(iVolume);
                }
            }
            catch (Exception E)
            {
                DataCenter.logMsg(" 异常 stopAllStream  =>{0}", E.ToString());
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
        }
        #endregion 外部接口函数

        /// <summary>
        /// 存储incrementlist的线程锁
        /// </summary>
        private object lockDataObj = new object();

        /// <summary>
        /// 存储当前的流信息管理
        /// </summary>
        public Dictionary<Int64, UserStreamManager> _MemberStreamInfo = new Dictionary<Int64, UserStreamManager>();
    }
}

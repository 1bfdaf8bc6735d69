/*
 * Drives UsersManager's push, subscribe, keep-alive and stop paths and checks what reached
 * MediaEngine through its counters and flags. All tests share TestApp's one DataCenter and
 * MediaEngine's static state, which is never reset, so each test uses its own stream names and
 * calls stopAllStream in finally.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using HYMediaEngine;
using ZENTERIXLocalTaf;
using Xunit;

namespace LansaRia.Tests
{
    public class AudioEngineTests
    {
        /// <summary>
        /// This client (uid 100) as a presenter whose stream name is a fresh push name.
        /// </summary>
        private static string addOwnPresenter(DataCenter dataCenter, bool bMute)
        {
            dataCenter.EvrParam = new InitAudioEvr() { lUid = 100 };
            dataCenter.pushStreamInfo = new StreamInfo() { sStreamName = "own" };
            // createPushStreamName makes a name only when pushStreamName is empty (see
            // DataCenterTests), giving own-<32 hex digits>.
            dataCenter.createPushStreamName();
            dataCenter.userMgr.addUser(100, "me", true, bMute);
            dataCenter.userMgr.updateMemberStreamInfo(100, dataCenter.pushStreamName, 0);
            return dataCenter.pushStreamName;
        }

        private static void addSubscribed(UsersManager userMgr, long uid, string streamName, bool bMute)
        {
            userMgr.addUser(uid, streamName, false, bMute);
            userMgr.updateMemberStreamInfo(uid, streamName, 0);
        }

        [Fact]
        public void pushStreamPublishesOwnStreamOnceSdkIsReady()
        {
            DataCenter dataCenter = TestApp.start();
            UsersManager userMgr = dataCenter.userMgr;
            try
            {
                Assert.True(dataCenter.bSdkInitOk);
                string streamName = addOwnPresenter(dataCenter, true);

                // bSdkInitOk is flipped by hand because MediaEngine.init() here always returns
                // true; the shared flag is restored in finally so later tests can push.
                dataCenter.bSdkInitOk = false;
                userMgr.pushStream();
                Assert.Equal(0, MediaEngine.publishedTimes(streamName));

                dataCenter.bSdkInitOk = true;
                userMgr.pushStream();
                Assert.Equal(1, MediaEngine.publishedTimes(streamName));
                Assert.True(MediaEngine.bMicOpen);
                // Active without any extra call: MediaEngine raises sound on the calling thread
                // during publish, and AudioEngineEvent passes it to setStreamActiveByStreamName.
                Assert.True(userMgr.isUserStreamActive(100));
                Assert.Equal(AudioStreamState.StreamPlaying, userMgr.getAllUserStreamInfo()[100].StreamState);
                // The presenter's own bMute reaches its input.
                Assert.True(MediaEngine.bInputMuted);
            }
            finally
            {
                dataCenter.bSdkInitOk = true;
                userMgr.stopAllStream();
            }
        }

        [Fact]
        public void subscribeStreamJoinsListedStreamsAndAppliesMute()
        {
            UsersManager userMgr = TestApp.start().userMgr;
            try
            {
                addSubscribed(userMgr, 201, "sub-a", true);
                addSubscribed(userMgr, 202, "sub-b", false);
                // subscribeStream takes UserStreamInfo objects fetched from the registry, so users
                // and their stream info are set up first.
                userMgr.subscribeStream(new List<UserStreamInfo>() { userMgr.getStreamInfoByUid(201), userMgr.getStreamInfoByUid(202) });

                Assert.True(MediaEngine.isJoined("sub-a"));
                Assert.True(MediaEngine.isJoined("sub-b"));
                // sub-a was added with bMute true, so subscribing must mute uid 201 in the SDK
                // while 202 stays audible.
                Assert.True(MediaEngine.isUidMuted(201));
                Assert.False(MediaEngine.isUidMuted(202));
            }
            finally
            {
                userMgr.stopAllStream();
            }
        }

        [Fact]
        public async Task keepAliveSubscribesSilentStreamAgain()
        {
            UsersManager userMgr = TestApp.start().userMgr;
            try
            {
                addSubscribed(userMgr, 501, "alive", false);
                userMgr.subscribeStream(new List<UserStreamInfo>() { userMgr.getStreamInfoByUid(501) });
                Assert.Equal(1, MediaEngine.joinedTimes("alive"));

                // A check with no timeout waits while the stream plays and ends when it goes silent.
                Task<bool> active = Task.Factory.StartNew(() => userMgr.isUserStreamActive(501, -1), TaskCreationOptions.LongRunning);
                // LongRunning gives the blocking check its own thread; 200 ms later it must still
                // be waiting, because the join's sound notification left the stream active.
                await Task.Delay(200);
                Assert.False(active.IsCompleted);
                // Raised on a pool thread and bounded to 10 s, since MediaEngine runs the handler
                // on the caller's thread and a blocked handler would hang the test.
                await Task.Run(() => MediaEngine.streamSilent("alive")).WaitAsync(TimeSpan.FromSeconds(10));
                Assert.False(await active.WaitAsync(TimeSpan.FromSeconds(10)));
                Assert.False(userMgr.isUserStreamActive(501));
                // A second join shows the silent stream was subscribed again; waitFor polls up to
                // 10 s because the re-join need not happen on this thread.
                Assert.True(TestApp.waitFor(() => MediaEngine.joinedTimes("alive") == 2));
            }
            finally
            {
                userMgr.stopAllStream();
            }
        }

        [Fact]
        public void stopStreamClosesOwnMicAndLeavesOthersStream()
        {
            DataCenter dataCenter = TestApp.start();
            UsersManager userMgr = dataCenter.userMgr;
            try
            {
                addOwnPresenter(dataCenter, false);
                userMgr.pushStream();
                addSubscribed(userMgr, 401, "other", false);
                userMgr.subscribeStream(new List<UserStreamInfo>() { userMgr.getStreamInfoByUid(401) });

                userMgr.stopStream(401);
                Assert.False(MediaEngine.isJoined("other"));
                Assert.True(MediaEngine.bMicOpen);

                userMgr.stopStream(100);
                Assert.False(MediaEngine.bMicOpen);
                // Stopping this client's own stream also clears pushStreamName, so the next
                // createPushStreamName makes a fresh one.
                Assert.Equal("", dataCenter.pushStreamName);
            }
            finally
            {
                userMgr.stopAllStream();
            }
        }
    }
}

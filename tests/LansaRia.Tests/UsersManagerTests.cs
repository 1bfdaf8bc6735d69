/*
 * Checks the user registry's add and update rules on the shared UsersManager: re-adding a uid
 * keeps the first entry, and stream info can be found by uid or, with uid 0, by stream name.
 */
using Xunit;

namespace LansaRia.Tests
{
    public class UsersManagerTests
    {
        [Fact]
        public void registryAddsAndUpdatesMembersByUidAndByStreamName()
        {
            UsersManager userMgr = TestApp.start().userMgr;
            try
            {
                userMgr.addUser(1, "a", false, false);
                userMgr.addUser(2, "b", true, true);
                userMgr.addUser(1, "again", true, true);
                Assert.False(userMgr.UserIsPresenter(1));
                Assert.True(userMgr.UserIsPresenter(2));
                Assert.False(userMgr.UserIsPresenter(3));

                userMgr.updateMemberStreamInfo(1, "s1", 11, true);
                // Without the bMute argument the flag set by addUser is kept, here true.
                userMgr.updateMemberStreamInfo(2, "s2", 0);
                Assert.True(userMgr.getStreamInfoByUid(2).bMute);
                // Uid 0 finds the member by stream name s2, so user 2 gets stream id 22 and bMute
                // false.
                userMgr.updateMemberStreamInfo(0, "s2", 22, false);

                UserStreamInfo first = userMgr.getStreamInfoByUid(1);
                Assert.Equal(("s1", 11L, true), (first.streamName, first.streamId, first.bMute));
                UserStreamInfo second = userMgr.getStreamInfoByUid(2);
                Assert.Equal(("s2", 22L, false), (second.streamName, second.streamId, second.bMute));
                Assert.Null(userMgr.getStreamInfoByUid(3));
                // Uid 1 holds s1 and bMute true; only the call matching both returns true.
                Assert.True(userMgr.checkNeedUpdate(1, "s1", true));
                Assert.False(userMgr.checkNeedUpdate(1, "s1", false));
                Assert.False(userMgr.checkNeedUpdate(1, "other", true));

                // A nonzero unknown uid is not looked up by name: the KeyNotFoundException is
                // logged and uid 1, which owns s1, keeps id 11.
                userMgr.updateMemberStreamInfo(999, "s1", 33);
                Assert.True(TestApp.waitFor(() => TestApp.readLog().Contains(" 异常 updateMemberStreamInfo /uid=999,streamName=s1,streamid=33.=>System.Collections.Generic.KeyNotFoundException")));
                Assert.Equal(11L, userMgr.getStreamInfoByUid(1).streamId);
                Assert.Equal(22L, userMgr.getStreamInfoByUid(2).streamId);
            }
            finally
            {
                userMgr.stopAllStream();
            }
        }
    }
}

// Stand-in for the voice SDK. The real SDK drives a sound device and a media server, which cannot
// be had here, and is not rebuilt: this one only keeps what it was asked (mic open, input muted,
// joined streams, muted uids, how often each stream was published or joined) and raises the
// stream-state notification, so that the program's own code runs and the tests can read it.
using System;
using System.Collections.Generic;
using System.Threading;

namespace HYMediaEngine
{
    /// <summary>
    /// 流状态通知：流名，有声或无声
    /// </summary>
    public delegate void StreamStateCallback(string streamName, bool bSound);

    /// <summary>
    /// 语音SDK的替身，静态接口
    /// </summary>
    public static class MediaEngine
    {
        /// <summary>
        /// 流状态通知。发布或加入流时立即在调用线程上通知有声
        /// </summary>
        public static event StreamStateCallback onStreamState;

        private static object lockDataObj = new object();
        private static Dictionary<string, int> _publishCount = new Dictionary<string, int>();
        private static Dictionary<string, int> _joinCount = new Dictionary<string, int>();
        private static HashSet<string> _joinedStreams = new HashSet<string>();
        private static HashSet<Int64> _mutedUids = new HashSet<Int64>();

        public static bool bMicOpen { get; private set; }
        public static bool bInputMuted { get; private set; }

        public static bool init()
        {
            return true;
        }

        /// <summary>
        /// 发布本客户端的流（打开麦克风）
        /// </summary>
        public static void publishStream(string streamName)
        {
            Monitor.Enter(lockDataObj);
            try
            {
                bMicOpen = true;
                count(_publishCount, streamName);
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
            notify(streamName, true);
        }

        public static void closeMic()
        {
            bMicOpen = false;
        }

        public static void joinStream(string streamName)
        {
            Monitor.Enter(lockDataObj);
            try
            {
                _joinedStreams.Add(streamName);
                count(_joinCount, streamName);
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
            notify(streamName, true);
        }

        public static void leaveStream(string streamName)
        {
            Monitor.Enter(lockDataObj);
            try
            {
                _joinedStreams.Remove(streamName);
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
        }

        public static void muteAudio(Int64 uid, bool bMute)
        {
            Monitor.Enter(lockDataObj);
            try
            {
                if (bMute)
                    _mutedUids.Add(uid);
                else
                    _mutedUids.Remove(uid);
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
        }

        public static void setInputMute(bool bMute)
        {
            bInputMuted = bMute;
        }

        /// <summary>
        /// 测试用：通知该流已无声
        /// </summary>
        public static void streamSilent(string streamName)
        {
            notify(streamName, false);
        }

        public static int publishedTimes(string streamName)
        {
            return read(() => _publishCount.ContainsKey(streamName) ? _publishCount[streamName] : 0);
        }

        public static int joinedTimes(string streamName)
        {
            return read(() => _joinCount.ContainsKey(streamName) ? _joinCount[streamName] : 0);
        }

        public static bool isJoined(string streamName)
        {
            return read(() => _joinedStreams.Contains(streamName));
        }

        public static bool isUidMuted(Int64 uid)
        {
            return read(() => _mutedUids.Contains(uid));
        }

        private static void count(Dictionary<string, int> counts, string streamName)
        {
            counts[streamName] = (counts.ContainsKey(streamName) ? counts[streamName] : 0) + 1;
        }

        private static T read<T>(Func<T> get)
        {
            Monitor.Enter(lockDataObj);
            try
            {
                return get();
            }
            finally
            {
                Monitor.Exit(lockDataObj);
            }
        }

        /// <summary>
        /// 在锁外通知，回调里可以再调用本SDK
        /// </summary>
        private static void notify(string streamName, bool bSound)
        {
            StreamStateCallback handler = onStreamState;
            if (handler != null)
            {
                handler(streamName, bSound);
            }
        }
    }
}

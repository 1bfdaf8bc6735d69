using System;

namespace ZENTERIXLocalTaf
{
    /// <summary>
    /// 流信息
    /// </summary>
    public class StreamInfo
    {
        public string sStreamName;
    }

    /// <summary>
    /// 主播初始化avr参数
    /// </summary>
    public class InitAudioEvr
    {
        public Int64 lUid;
    }

    /// <summary>
    /// 指定uid的用户音量，发往业务进程
    /// </summary>
    public class UserVolume
    {
        public Int64 lUid;
        public int iVolume;
    }

    /// <summary>
    /// 音流状态
    /// </summary>
    public enum AudioStreamState
    {
        StreamStoped,
        StreamPlaying
    }

    /// <summary>
    /// 配置文件数据
    /// </summary>
    public class AudioOp
    {
    }

    /// <summary>
    /// 按键才讲话的按键值
    /// </summary>
    public class KeyBoardKeys
    {
    }
}

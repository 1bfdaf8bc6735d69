namespace LansaRia
{
    /// <summary>
    /// 管道业务回调类
    /// </summary>
    public class PipeBusinessEvent
    {
    }

    /// <summary>
    /// 服务器push事件的回调类
    /// </summary>
    public class PipeServerPushEvent
    {
    }
}

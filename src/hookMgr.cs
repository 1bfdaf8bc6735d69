namespace LansaRia
{
    /// <summary>
    /// 鼠标钩子管理类
    /// </summary>
    public class hookMgr
    {
    }
}

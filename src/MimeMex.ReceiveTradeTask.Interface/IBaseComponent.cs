namespace MimeMex.ReceiveTradeTask.Interface
{
    /// <summary>
    /// 电子秤接口。
    /// </summary>
    public interface IBaseComponent
    {
        /// <summary>
        /// 初始化界面操作。
        /// </summary>
        void Init(string file);
    }
}

/*
 * Contract for getting a shared event object by its type.
 */
namespace MimeMex.ReceiveTradeTask.Interface
{
    /// <summary>
    /// 自定义事件接口。
    /// </summary>
    public interface IEventAggregator
    {
        T GetEvent<T>();
    }
}

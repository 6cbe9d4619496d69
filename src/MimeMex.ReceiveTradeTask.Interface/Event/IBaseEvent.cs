namespace MimeMex.ReceiveTradeTask.Interface
{
    /// <summary>
    /// An event kept by the EventAggregator.
    /// </summary>
    public interface IBaseEvent
    {
    }
}

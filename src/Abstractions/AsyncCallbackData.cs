/*
 * Describes how a callback should be delivered: a channel kind, a target value, and a result kind
 * that defaults to success.
 */
namespace AsyncHandlerManager.HTTPProvider.Abstractions;

public enum CallbackType
{
    Url = 1,
    Firebase = 2,
    SignalR = 3,
    Consumer = 4
}

public enum CallbackResultType
{
    Successed = 1,
    Failed = 2
}

public class AsyncCallbackData
{
    
    public CallbackType CallbackType { get; set; }
    public string Value { get; set; }
    public CallbackResultType CallbackResultType { get; set; } = CallbackResultType.Successed;
    
}

/*
 * Publishing contract: post a typed or pre-serialized payload to a named client's endpoint with
 * retries, returning the boolean the receiver sends back.
 */
using AsyncHandlerManager.HTTPProvider.Abstractions;

namespace AsyncHandlerManager.HTTPProvider.Interfaces;

public interface  IAsyncHttpPublisher
{
    Task<bool> Publish<TData>(string name, string endpoint, TData requestData, int retryCount = 1) where TData : AsyncObject;
    Task<bool> Publish<TData>(string endpoint, TData requestData, int retryCount = 1) where TData : AsyncObject;
    Task<bool> Publish(string name, string endpoint, string requestData, int retryCount = 1);
}

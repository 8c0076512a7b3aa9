/*
 * Provides JSON payload envelopes for HTTP messaging. A request carries an id, data and a stack of
 * callbacks, and a response carries data plus an error list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AsyncHandlerManager.HTTPProvider.Interfaces;

namespace AsyncHandlerManager.HTTPProvider.Abstractions;

public abstract class AsyncObject
{
    public string ToJson()
    {
        // Passing the runtime type instead of AsyncObject keeps the properties of the derived
        // class in the output.
        return JsonSerializer.Serialize(this, GetType());
    }
    
    public T? FromJson<T>(string json)
    {
        return JsonSerializer.Deserialize<T>(json);
    }
}

public class AsyncRequestData<T> : AsyncObject
{
    public Guid RequestId { get; set; }
    public T Data { get; set; }
    /// <summary>
    /// The stack is written top-first as a JSON array and rebuilt so that it pops in the same order
    /// after a round trip.
    /// </summary>
    [JsonConverter(typeof(StackConverter<AsyncCallbackData>))]
    public Stack<AsyncCallbackData> AsyncCallbacks { get; set; } = new(); 
}

public class AsyncResponseData<T> : AsyncObject
{
    public List<string> Errors { get; set; } = new();
    
    public T? Data { get; set; }
    /// <summary>
    /// Success is computed from Errors and has no setter, so adding any error makes it false.
    /// </summary>
    public bool Success => Errors.Count == 0;
}

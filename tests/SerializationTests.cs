/*
 * Checks the JSON helpers on their own, without a host. The stack converter factory must restore
 * stacks with their runtime type and top element, and ToJson and FromJson must keep an envelope's
 * id, data, callback order and errors.
 */
using System.Text.Json;
using AsyncHandlerManager.HTTPProvider.Abstractions;
using Xunit;

namespace AsyncHandlerManager.HTTPProvider.Tests;

public class SerializationTests
{
    /// <summary>
    /// A derived stack type, used to show that deserialization gives back IntStack rather than a
    /// plain Stack&lt;int&gt;.
    /// </summary>
    public class IntStack : Stack<int>;

    [Fact]
    public void StackConverterFactory_round_trips_stacks_with_the_same_type_and_top()
    {
        var options = new JsonSerializerOptions { Converters = { new StackConverterFactory() } };
        var stack = new Stack<int>();
        var derived = new IntStack();
        foreach (var item in new[] { 1, 2, 3 })
        {
            stack.Push(item);
            derived.Push(item);
        }

        var stackBack = JsonSerializer.Deserialize<Stack<int>>(JsonSerializer.Serialize(stack, options), options);
        var derivedBack = JsonSerializer.Deserialize<IntStack>(JsonSerializer.Serialize(derived, options), options);

        Assert.IsType<Stack<int>>(stackBack);
        // Assert.Equal walks both stacks top first, so 3, 2, 1 must come back in that order, not
        // reversed.
        Assert.Equal(stack, stackBack);
        Assert.IsType<IntStack>(derivedBack);
        Assert.Equal(derived, derivedBack);
    }

    [Fact]
    public void ToJson_then_FromJson_keeps_the_envelope()
    {
        var request = new AsyncRequestData<string> { RequestId = Guid.NewGuid(), Data = "x" };
        request.AsyncCallbacks.Push(new AsyncCallbackData { CallbackType = CallbackType.Url, Value = "first" });
        request.AsyncCallbacks.Push(new AsyncCallbackData { CallbackType = CallbackType.Consumer, Value = "second" });

        var requestBack = request.FromJson<AsyncRequestData<string>>(request.ToJson());

        Assert.Equal(request.RequestId, requestBack.RequestId);
        Assert.Equal("x", requestBack.Data);
        Assert.Equal(["second", "first"], requestBack.AsyncCallbacks.Select(c => c.Value));
        Assert.Equal(CallbackType.Consumer, requestBack.AsyncCallbacks.Peek().CallbackType);

        var response = new AsyncResponseData<int> { Errors = ["failed"] };
        var responseBack = response.FromJson<AsyncResponseData<int>>(response.ToJson());

        Assert.Equal(["failed"], responseBack.Errors);
        // Success is expected to be false whenever Errors is non-empty, even though it is never
        // set here.
        Assert.False(responseBack.Success);
    }
}

/*
 * Starts a web app that both receives and publishes. The receiver registration guards the orders
 * scope with a key, and the publisher's GeneralKey configuration points back at this same app with
 * that same key. Once the host is running, a request carrying two callbacks is published to the
 * orders endpoint. The controller prints it and answers true, and that answer is printed as the
 * publish reply.
 */
using AsyncHandlerManager.HTTPProvider.Abstractions;
using AsyncHandlerManager.HTTPProvider.Extensions;
using AsyncHandlerManager.HTTPProvider.Implementations;
using AsyncHandlerManager.HTTPProvider.Interfaces;
using Microsoft.AspNetCore.Mvc;

// One service that both receives work on a guarded controller and publishes work to itself.
var builder = WebApplication.CreateBuilder(args);
// The URL must end with a slash, since the endpoint name and the done callback path are appended
// to it.
var url = builder.Configuration["Url"] ?? "http://127.0.0.1:5080/";
const string key = "example-key";

builder.WebHost.UseUrls(url);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddControllers();
builder.Services.AddAsyncReceiver(options =>
{
    options.Scope = "orders";
    options.Key = key;
});
builder.Services.AddAsyncHttpPublisher(options => options.AddConfiguration(config =>
{
    config.Name = "GeneralKey";
    config.Url = url;
    config.Key = key;
}));

var app = builder.Build();
app.MapControllers();
// Started without blocking so the publish below can reach this same host; WaitForShutdownAsync
// keeps it running afterwards.
await app.StartAsync();

var request = new AsyncRequestData<string> { RequestId = Guid.NewGuid(), Data = "order 42" };
request.AsyncCallbacks.Push(new AsyncCallbackData { CallbackType = CallbackType.Url, Value = url + "done" });
request.AsyncCallbacks.Push(new AsyncCallbackData { CallbackType = CallbackType.SignalR, Value = "orders-hub" });

using (var scope = app.Services.CreateScope())
{
    var reply = await scope.ServiceProvider.GetRequiredService<IAsyncHttpPublisher>().Publish("orders", request);
    Console.WriteLine($"Publish replied: {reply}");
}

Console.WriteLine($"Serving on {url}; try POST {url}orders with and without the header X-API-KEY: {key}");
await app.WaitForShutdownAsync();

[AsyncReceiver("orders")]
[ApiController]
[Route("orders")]
public class OrdersController : ControllerBase
{
    [HttpPost]
    public bool Post(AsyncRequestData<string> request)
    {
        Console.WriteLine($"Received {request.RequestId}: {request.Data}");
        foreach (var callback in request.AsyncCallbacks)
            Console.WriteLine($"  callback {callback.CallbackType}: {callback.Value}");
        return true;
    }
}

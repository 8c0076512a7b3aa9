/*
 * Runs a real receiving host and separate publisher containers in one process to check the HTTP
 * publishing path end to end. ReceiverHost starts Kestrel once for the whole test class and
 * registers two receivers, orders and billing, each with its own key. Each test then builds a
 * publisher whose configuration targets that host, and asserts on what the controllers captured or
 * on raw status codes. The controllers keep the last request in static fields, so assertions read
 * whatever the most recent publish delivered. The flaky endpoint counts posts in shared fixture
 * state that tests reset before use.
 */
using System.Text.Json;
using AsyncHandlerManager.HTTPProvider.Abstractions;
using AsyncHandlerManager.HTTPProvider.Extensions;
using AsyncHandlerManager.HTTPProvider.Implementations;
using AsyncHandlerManager.HTTPProvider.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace AsyncHandlerManager.HTTPProvider.Tests;

[AsyncReceiver("orders")]
[ApiController]
[Route("orders")]
public class OrdersController : ControllerBase
{
    /// <summary>
    /// Overwritten by every post to this controller; tests read it right after their own publish.
    /// </summary>
    public static AsyncRequestData<string> Received;
    public static AsyncRequestData<JsonElement> ReceivedJson;

    [HttpPost]
    public bool Post(AsyncRequestData<string> request)
    {
        Received = request;
        // Answering false for the data refuse lets a test check that Publish returns the
        // receiver's boolean rather than a fixed true.
        return request.Data != "refuse";
    }

    [HttpPost("json")]
    public bool PostJson(AsyncRequestData<JsonElement> request)
    {
        ReceivedJson = request;
        return true;
    }
}

/// <summary>
/// Upper-case scope here against the lower-case billing registration; the receiver test expects the
/// two to match.
/// </summary>
[AsyncReceiver("BILLING")]
[ApiController]
[Route("billing")]
public class BillingController : ControllerBase
{
    [HttpPost]
    public bool Post(AsyncRequestData<string> request) => true;
}

/// <summary>
/// The receiving service: a real Kestrel host on 127.0.0.1 with two receiver registrations.
/// </summary>
public class ReceiverHost : IAsyncLifetime
{
    public WebApplication App;
    public string Url;
    public int FlakyPosts;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the system pick a free port; the real address is read from App.Urls after
        // start.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        builder.Services.AddControllers().AddApplicationPart(typeof(ReceiverHost).Assembly);
        builder.Services.AddAsyncReceiver(options =>
        {
            options.Scope = "orders";
            options.Key = "orders-key";
        });
        builder.Services.AddAsyncReceiver(options =>
        {
            options.Scope = "billing";
            options.Key = "billing-key";
        });
        App = builder.Build();
        App.MapControllers();
        // Answers something other than a JSON boolean to the first two posts.
        App.MapPost("/flaky", () => ++FlakyPosts <= 2 ? Results.Text("busy") : Results.Json(true));
        await App.StartAsync();
        // The trailing slash lets endpoint paths such as orders or flaky be appended relative to
        // this base.
        Url = App.Urls.First() + "/";
    }

    /// <summary>
    /// The publishing service: its own container with one configuration pointing at the receiver.
    /// </summary>
    public IAsyncHttpPublisher Publisher(string name, string key)
    {
        // A fresh container per call keeps the publisher apart from the receiver's services and
        // gives each test its own configuration name and key.
        var services = new ServiceCollection().AddAsyncHttpPublisher(options => options.AddConfiguration(config =>
        {
            config.Name = name;
            config.Url = Url;
            config.Key = key;
        }));
        return services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IAsyncHttpPublisher>();
    }

    public async Task DisposeAsync() => await App.DisposeAsync();
}

public class PublisherTests(ReceiverHost host) : IClassFixture<ReceiverHost>
{
    private static AsyncRequestData<string> Request(string data)
    {
        var request = new AsyncRequestData<string> { RequestId = Guid.NewGuid(), Data = data };
        request.AsyncCallbacks.Push(new AsyncCallbackData { CallbackType = CallbackType.Url, Value = "first" });
        request.AsyncCallbacks.Push(new AsyncCallbackData { CallbackType = CallbackType.SignalR, Value = "second" });
        return request;
    }

    [Fact]
    public async Task Publish_to_a_named_configuration_delivers_data_and_callbacks_top_first()
    {
        var request = Request("order 42");

        Assert.True(await host.Publisher("orders-service", "orders-key").Publish("orders-service", "orders", request));

        var received = OrdersController.Received;
        Assert.Equal(request.RequestId, received.RequestId);
        Assert.Equal("order 42", received.Data);
        // Enumerating the received stack runs top first, so the push order must survive the trip
        // without being reversed.
        Assert.Equal(["second", "first"], received.AsyncCallbacks.Select(c => c.Value));
        Assert.Equal(CallbackType.SignalR, received.AsyncCallbacks.Peek().CallbackType);
    }

    [Fact]
    public async Task Publish_without_a_name_uses_GeneralKey_and_returns_the_receivers_answer()
    {
        // The publisher is configured under GeneralKey and called without a name, so this only
        // reaches the receiver if that name is the default.
        Assert.False(await host.Publisher("GeneralKey", "orders-key").Publish("orders", Request("refuse")));
        Assert.Equal("refuse", OrdersController.Received.Data);
    }

    [Fact]
    public async Task Publish_of_a_raw_json_string_retries_and_fails_on_unknown_names()
    {
        var publisher = host.Publisher("orders-service", "orders-key");

        Assert.True(await publisher.Publish("orders-service", "orders", "{\"Data\":\"raw\"}"));
        Assert.Equal("raw", OrdersController.Received.Data);

        host.FlakyPosts = 0;
        // With retryCount 1 there is one first try plus one retry, both answered busy, so the call
        // throws after exactly two posts.
        await Assert.ThrowsAnyAsync<Exception>(() => publisher.Publish("orders-service", "flaky", "{}", retryCount: 1));
        Assert.Equal(2, host.FlakyPosts);
        host.FlakyPosts = 0;
        Assert.True(await publisher.Publish("orders-service", "flaky", "{}", retryCount: 2));
        Assert.Equal(3, host.FlakyPosts);

        await Assert.ThrowsAnyAsync<Exception>(() => publisher.Publish("nobody", "orders", "{}"));
    }

    [Fact]
    public async Task Receiver_refuses_callers_without_a_matching_scope_and_key()
    {
        using var client = new HttpClient { BaseAddress = new Uri(host.Url) };
        async Task<int> Post(string endpoint, string key)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent("{\"Data\":\"x\"}", System.Text.Encoding.UTF8, "application/json")
            };
            if (key is not null)
                message.Headers.Add("X-API-KEY", key);
            return (int)(await client.SendAsync(message)).StatusCode;
        }

        Assert.Equal(403, await Post("orders", null));
        Assert.Equal(403, await Post("orders", "wrong-key"));
        // Keys are tied to their scope: the billing key is refused on the orders endpoint.
        Assert.Equal(403, await Post("orders", "billing-key"));
        Assert.Equal(200, await Post("orders", "orders-key"));
        // The attribute says "BILLING", the registration "billing".
        Assert.Equal(200, await Post("billing", "billing-key"));

        // A 403 from the receiver reaches the publisher as an exception, not as a false result.
        await Assert.ThrowsAnyAsync<Exception>(() =>
            host.Publisher("GeneralKey", "wrong-key").Publish("orders", Request("x")));
    }

    [Fact]
    public async Task Publish_sends_JsonElement_data_intact()
    {
        var data = JsonDocument.Parse("{\"sku\":\"A-1\",\"lines\":[1,2,{\"qty\":3}]}").RootElement;
        var request = new AsyncRequestData<JsonElement> { RequestId = Guid.NewGuid(), Data = data };

        Assert.True(await host.Publisher("GeneralKey", "orders-key").Publish("orders/json", request));

        Assert.Equal(request.RequestId, OrdersController.ReceivedJson.RequestId);
        // Compared by raw text so the nested object and array are checked exactly as they were
        // sent.
        Assert.Equal(data.GetRawText(), OrdersController.ReceivedJson.Data.GetRawText());

        // The same type, first with plain data, then with a JsonElement in its object-typed Data.
        var publisher = host.Publisher("GeneralKey", "orders-key");
        Assert.True(await publisher.Publish("orders/json", new AsyncRequestData<object> { Data = "plain" }));
        // The same publisher instance sends Data first as a string and then as a JsonElement, so
        // both values must serialize correctly through the one object-typed property.
        Assert.True(await publisher.Publish("orders/json", new AsyncRequestData<object> { Data = data }));
        Assert.Equal(data.GetRawText(), OrdersController.ReceivedJson.Data.GetRawText());
    }
}

/*
 * Posts JSON payloads through named HttpClients with Polly retries and reads back a boolean
 * answer. Typed payloads are serialized first, and the serializer is chosen by a reflection walk
 * that looks for JsonElement values. The string overload then resolves the named configuration and
 * client inside a new scope on every attempt, checks the API-key header and posts the body. The
 * response body is parsed as a bare JSON boolean, and the HTTP status code is not inspected.
 */
using System.Collections;
using System.Reflection;
using AsyncHandlerManager.HTTPProvider.Abstractions;
using AsyncHandlerManager.HTTPProvider.Interfaces;
using AsyncHandlerManager.HTTPProvider.Options;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Polly;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace AsyncHandlerManager.HTTPProvider.Implementations;

public class AsyncHttpPublisher
    (IServiceScopeFactory serviceScopeFactory, IHttpClientFactory httpClientFactory) : IAsyncHttpPublisher
{
    public async Task<bool> Publish(string name, string endpoint, string requestData, int retryCount = 1)
    {
        // RetryAsync(retryCount) allows retryCount extra attempts after the first, so the default
        // of 1 means up to two posts. Any exception triggers a retry and the last one propagates,
        // but a body of false is returned at once without retrying.
        return await Policy.Handle<Exception>()
            .RetryAsync(retryCount)
            .ExecuteAsync(async () =>
            {
                using var scope = serviceScopeFactory.CreateScope();
                // First throws when no configuration has this name, and that exception is retried
                // like any other.
                var option = scope.ServiceProvider.GetService<AsyncHttpPublisherOptionsCollection>()
                    .Collection
                    .First(c => c.Name == name);

                var client = scope.ServiceProvider.GetService<IHttpClientFactory>().CreateClient(name);
                if (!client.DefaultRequestHeaders.Any(r => r.Key.Equals("X-API-KEY")))
                    throw new Exception("X_API_KEY not defined!");
                if (!client.DefaultRequestHeaders.TryGetValues("X-API-KEY", out var apiKey) && (apiKey is null ||
                    apiKey.Count() == 0 ||
                    apiKey.Any(v => string.IsNullOrEmpty(v))))
                    throw new Exception("X_API_KEY not set!");

                var jsonData = new StringContent(requestData, System.Text.Encoding.UTF8, "application/json");
                // The endpoint is resolved against the client's BaseAddress, or used as given when
                // the configuration is absolute.
                var result = await client.PostAsync(endpoint, jsonData);

                if (result is null)
                    throw new Exception("AsyncHttpPublisher.Publish Something wrong with request or response");

                using var content = await result?.Content.ReadAsStreamAsync();
                try
                {
                    // The body must be a JSON boolean such as true. Any other body fails
                    // deserialization and is rethrown with the body text as its message.
                    return await JsonSerializer.DeserializeAsync<bool>(content);
                }
                catch (Exception)
                {
                    var errorContent = await result?.Content.ReadAsStringAsync();
                    throw new Exception(errorContent);
                }
            });
    }

    public async Task<bool> Publish<TData>(string name, string endpoint, TData requestData, int retryCount = 1)
        where TData : AsyncObject
    {
        // The serializer is chosen per call. The System.Text.Json generic overload serializes
        // against the static type TData, while Newtonsoft.Json reads the runtime object.
        var data = NeedsSystemJson(requestData)
            ? JsonSerializer.Serialize(requestData)
            : JsonConvert.SerializeObject(requestData);

        return await Publish(name, endpoint, data, retryCount);
    }

    public async Task<bool> Publish<TData>(string endpoint, TData requestData, int retryCount = 1)
        where TData : AsyncObject
    {
        // Requires a configuration named GeneralKey to have been added through AddConfiguration.
        return await Publish("GeneralKey", endpoint, requestData, retryCount);
    }

    /// <summary>
    /// Picks System.Text.Json when a JsonElement appears anywhere in the walked graph, since
    /// Newtonsoft.Json has no handling for JsonElement; otherwise Newtonsoft.Json is used. Each
    /// instance is walked, as an object-typed member may hold a JsonElement in one and not another.
    /// </summary>
    private static bool NeedsSystemJson(object? obj)
    {
        if (obj is null) return false;

        // Circular reference check
        var visited = new HashSet<object>();
        // Breadth-first walk, with the visited set stopping cycles. The set uses each object's
        // Equals, so equal boxed values are examined only once.
        var queue = new Queue<object>();
        queue.Enqueue(obj);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (current is null || visited.Contains(current)) continue;

            visited.Add(current);

            if (current is System.Text.Json.JsonElement)
            {
                return true;
            }

            var type = current.GetType();
            // Primitives, strings and enums end a branch because no JsonElement can sit below
            // them.
            if (type.IsPrimitive || type == typeof(string) || type.IsEnum)
                continue;

            if (current is IEnumerable enumerable && type != typeof(string))
            {
                var enumerator = enumerable.GetEnumerator();
                // Only the first non-null element of each collection is queued. For a dictionary
                // that element is a KeyValuePair, whose Key and Value are then walked as
                // properties.
                if (enumerator.MoveNext() && enumerator.Current is not null)
                    queue.Enqueue(enumerator.Current);

                if (enumerator is IDisposable disposable)
                    disposable.Dispose();
            }
            else
            {
                var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
                var propertyCount = 0;
                foreach (var prop in properties)
                {
                    if (!prop.CanRead) continue;
                    try
                    {
                        // Indexers and getters that throw end up in the catch and are skipped.
                        var value = prop.GetValue(current);
                        if (value is System.Text.Json.JsonElement)
                        {
                            return true;
                        }

                        // At most ten property values per object are queued. The eleventh value is
                        // still checked for JsonElement before the loop stops, and properties come
                        // in reflection order.
                        if (++propertyCount > 10)
                            break;

                        queue.Enqueue(value);
                    }
                    catch
                    {
                        /* Skip unreadable properties */
                    }
                }
            }
        }

        return false;
    }
}

/*
 * Registers receiver and publisher settings with dependency injection. Each options object is
 * built once from its callback and then returned by a scoped factory, so every scope shares that
 * instance. Each publisher configuration also gets a named HttpClient that carries its API key in
 * the X-API-KEY header. The publisher service is added only if no IAsyncHttpPublisher is
 * registered yet.
 */
using AsyncHandlerManager.HTTPProvider.Implementations;
using AsyncHandlerManager.HTTPProvider.Interfaces;
using AsyncHandlerManager.HTTPProvider.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace AsyncHandlerManager.HTTPProvider.Extensions;

public static class Extensions
{
    public static IServiceCollection AddAsyncReceiver(this IServiceCollection services,
        Action<AsyncReceiverOptions> optionsBuilder)
    {
        var options = new AsyncReceiverOptions();
        if (optionsBuilder is not null)
            optionsBuilder(options);

        // Each call adds another registration, and the receiver filter reads all of them through
        // GetServices, so several scopes can coexist.
        services.AddScoped(x => options);

        return services;
    }

    public static IServiceCollection AddAsyncHttpPublisher(this IServiceCollection services,
        Action<AsyncHttpPublisherOptionsBuilder> options)
    {
        var optionsBuilder = new AsyncHttpPublisherOptionsBuilder();
        if (options is { })
            options(optionsBuilder);

        var configs = optionsBuilder.Build();
        services.AddScoped(x => configs);

        foreach (var config in configs.Collection)
            services.AddHttpClient(config.Name, client =>
            {
                // This lambda runs when the named client is created. An absolute configuration
                // leaves BaseAddress null, so the endpoint passed to Publish must be a full URI.
                // Otherwise Url must parse as an absolute URI or the Uri constructor throws.
                client.BaseAddress = config.HasAbsUriAddress ? null : new Uri(config.Url);
                client.DefaultRequestHeaders.Add("X-API-KEY", config.Key);
            });

        services.TryAddScoped<IAsyncHttpPublisher, AsyncHttpPublisher>();

        return services;
    }
}

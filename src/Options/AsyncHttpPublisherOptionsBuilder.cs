/*
 * Collects publisher client configurations through a fluent builder. Each AddConfiguration call
 * appends one option, and Build returns that same collection instance rather than a copy.
 */
namespace AsyncHandlerManager.HTTPProvider.Options;

public class AsyncHttpPublisherOptionsBuilder
{
    private readonly AsyncHttpPublisherOptionsCollection options = new();

    public AsyncHttpPublisherOptionsBuilder AddConfiguration(Action<AsyncHttpPublisherOption> optionAction)
    {
        var newConfig = new AsyncHttpPublisherOption();
        // A null action still adds an option whose properties are all unset.
        optionAction?.Invoke(newConfig);
        options.Add(newConfig);

        return this;
    }

    internal AsyncHttpPublisherOptionsCollection Build()
    {
        return options;
    }
}

internal class AsyncHttpPublisherOptionsCollection
{
    /// <summary>
    /// Duplicate names are not rejected, and Publish uses the first configuration whose name
    /// matches.
    /// </summary>
    internal List<AsyncHttpPublisherOption> Collection = [];

    internal void Add(AsyncHttpPublisherOption option)
    {
        Collection.Add(option);
    }

    internal void AddRange(IEnumerable<AsyncHttpPublisherOption> options)
    {
        Collection.AddRange(options);
    }
}

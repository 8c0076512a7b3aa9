/*
 * Settings for one named publisher client: its URL, API key and addressing mode.
 */
namespace AsyncHandlerManager.HTTPProvider.Options;

public class AsyncHttpPublisherOption
{
    public string Name { get; set; }
    public string Url { get; set; }
    public string Key { get; set; }
    public bool HasAbsUriAddress { get; set; }
}

/*
 * Holds one receiver's expected API key and the scope it authorizes.
 */
namespace AsyncHandlerManager.HTTPProvider.Options;

public class AsyncReceiverOptions
{
    public string Key { get; set; }
    public string Scope { get; set; }
}

/*
 * Declares PushData, a class with no members.
 */
using AsyncHandlerManager.HTTPProvider.Abstractions;

namespace AsyncHandlerManager.HTTPProvider.Models;

public class PushData

{
}

/*
 * Discovery failure exception; the Type overload builds its message from the type's Name.
 */
namespace Jalridex.Mddso.SourceCode.Exceptions;

public sealed class DiscoveryException(string message) : Exception(message)
{
    public DiscoveryException(Type discoveryServiceType) 
        : this($"Failed to instantiate discovery of type {discoveryServiceType.Name}") { }
}

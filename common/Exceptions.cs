namespace Mddso.Common.Exceptions
{
    /// <summary>
    /// A credentials payload that lacks a value its type needs.
    /// </summary>
    public class InvalidCredentialsPayloadException(Type credentialsType, string propertyName)
        : Exception($"{credentialsType.Name} payload has no {propertyName}.");
}

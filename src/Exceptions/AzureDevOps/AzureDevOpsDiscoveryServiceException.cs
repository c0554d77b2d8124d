/*
 * Exception for Azure DevOps discovery service failures, carrying only a message.
 */
namespace Jalridex.Mddso.SourceCode.Exceptions.AzureDevOps
{
public sealed class AzureDevOpsDiscoveryServiceException : System.Exception
    {
        public AzureDevOpsDiscoveryServiceException(string message) : base(message)
        {
        }
    }
}

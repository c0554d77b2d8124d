/*
 * Exception for Azure DevOps client failures, optionally carrying the HttpRequestException that
 * caused it as the inner exception.
 */
namespace Jalridex.Mddso.SourceCode.Exceptions.AzureDevOps
{
public sealed class AzureDevOpsClientException : System.Exception
    {
        public AzureDevOpsClientException(string message, System.Net.Http.HttpRequestException ex) : base(message, ex)
        {
        }

        public AzureDevOpsClientException(string message) : base(message)
        {
        }
    }
}

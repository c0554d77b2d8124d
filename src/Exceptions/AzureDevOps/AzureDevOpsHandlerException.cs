/*
 * Exception for Azure DevOps handler failures, with or without an inner exception of any type.
 */
namespace Jalridex.Mddso.SourceCode.Exceptions.AzureDevOps
{
public sealed class AzureDevOpsHandlerException : System.Exception
    {
        public AzureDevOpsHandlerException(string message) : base(message)
        {
        }

        public AzureDevOpsHandlerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

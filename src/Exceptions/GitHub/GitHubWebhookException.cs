/*
 * Exception for GitHub webhook failures, with or without an inner exception; the class is not
 * sealed.
 */
using System;

namespace Jalridex.Mddso.SourceCode.Exceptions.GitHub;

public class GitHubWebhookException : Exception
{
    public GitHubWebhookException(string message) : base(message){}
    
    public GitHubWebhookException(string message, Exception innerException) : base(message, innerException) { }
}

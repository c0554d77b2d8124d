/*
 * Checks that a protocol type is one of the six source-code protocols and reports the outcome
 * together with an error message listing the accepted types.
 */
using System.Collections.Generic;
using Mddso.Common.Models;

namespace Jalridex.Mddso.SourceCode.Helpers;

public class ProtocolValidatorResult(bool isValid, string errorMessage)
{
    public bool IsValid { get; } = isValid;
    public string ErrorMessage { get; } = errorMessage;
}

public sealed class ProtocolValidator : IProtocolValidator
{
    private static readonly IEnumerable<ProtocolType> ExpectedProtocolsType = new[] { 
        ProtocolType.GitHub, 
        ProtocolType.GitLab, 
        ProtocolType.Bitbucket, 
        ProtocolType.Gitea, 
        ProtocolType.AzureDevOps, 
        ProtocolType.Svn };

    public ProtocolValidatorResult IsValid(ProtocolType protocolType)
    {
        var errorMessage = string.Empty;
        var isValid = ExpectedProtocolsType.Contains(protocolType);

        if (!isValid)
        {
            // On success the message stays string.Empty rather than null; on failure it names
            // every accepted type, joined with commas, followed by the rejected one.
            errorMessage = $"The handler supports only the {string.Join(", ", ExpectedProtocolsType)} protocols type.Provided protocol type: {protocolType}.";
        }

        return new ProtocolValidatorResult(isValid, errorMessage);
    }
}

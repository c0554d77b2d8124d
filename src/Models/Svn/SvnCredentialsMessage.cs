/*
 * Base for SVN credentials that adds a domain; in JSON a CredentialsType property marks the
 * subtype, and 0 selects SvnBasicAuthCredentialsMessage.
 */
using System.Text.Json.Serialization;
using Mddso.Common.Services.Interfaces.ServiceSpecific;

namespace Jalridex.Mddso.SourceCode.Models.Svn;

[JsonDerivedType(typeof(SvnBasicAuthCredentialsMessage), 0)]
[JsonPolymorphic(TypeDiscriminatorPropertyName = "CredentialsType")]
public abstract record SvnCredentialsMessage(CredentialsType CredentialsType, string Domain)
    : CredentialsMessage(CredentialsType);

/*
 * GitLab credential messages serialized as polymorphic JSON, where the "CredentialsType" property
 * holds the integer of CredentialsType.PersonalToken to select
 * GitLabPersonalTokenCredentialsMessage. The abstract base adds a Domain to CredentialsMessage.
 * The derived record adds a wrapped secret, written through JsonStringConverter, and reads its
 * token through AccessToken. Hand-written record members chain equality, hashing, printing and
 * copying to the base at each level, and the derived printer masks the token.
 */
using Mddso.Common.Exceptions;
using Mddso.Common.Helpers;
using Mddso.Common.Models;

namespace Jalridex.Mddso.SourceCode.Models.GitLab;

using System.Text.Json.Serialization;
using global::Mddso.Common.Services.Interfaces.ServiceSpecific;

/// <summary>
/// The base class for credential messages of GitLab.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "CredentialsType")]
[JsonDerivedType(typeof(GitLabPersonalTokenCredentialsMessage), (int)CredentialsType.PersonalToken)]
public abstract record GitLabCredentialsMessage : CredentialsMessage
{
    /// <summary>
    /// Derived types pick the credential type; this constructor only forwards it and stores the
    /// domain.
    /// </summary>
    protected GitLabCredentialsMessage(CredentialsType CredentialsType, string Domain) : base(CredentialsType) =>
        this.Domain = Domain;
    
    public string Domain { get; init; }
    #region Generated code
    /// <summary>
    /// Returns this record's own type, the tag record equality uses so records of different types
    /// never compare equal.
    /// </summary>
    protected override System.Type EqualityContract
    {
        get
        {
            return typeof(GitLabCredentialsMessage);
        }
    }

    public override string ToString()
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.Append("GitLabCredentialsMessage");
        builder.Append(" { ");
        // PrintMembers here always returns true, so a space always precedes the closing brace,
        // giving "GitLabCredentialsMessage { ... Domain = x }".
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Base members print first; the comma is added only when the base wrote something.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Domain = ");
        builder.Append((object?)this.Domain);
        return true;
    }

    public override int GetHashCode()
    {
        // Mixes the base hash with the Domain hash; a null Domain hashes to 0 under the default
        // comparer.
        return (base.GetHashCode() * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.Domain);
    }

    public virtual bool Equals(GitLabCredentialsMessage? other)
    {
        // Domain uses the default string comparer, which is ordinal and case-sensitive, so
        // "GitLab.com" and "gitlab.com" make two messages unequal.
        return (object)this == other || (base.Equals((CredentialsMessage?)other) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.Domain, other.Domain));
    }

    /// <summary>
    /// Copy constructor behind `with`; the base copies its state first, then Domain. It is
    /// protected so the derived copy constructor can chain to it.
    /// </summary>
    protected GitLabCredentialsMessage(GitLabCredentialsMessage original)
        : base(original)
    {
        this.Domain = original.Domain;
    }

    /// <summary>
    /// Yields the credential type before the domain, unlike the derived Deconstruct, which leaves
    /// the type out.
    /// </summary>
    public void Deconstruct(out CredentialsType CredentialsType, out string Domain)
    {
        CredentialsType = this.CredentialsType;
        Domain = this.Domain;
    }
    #endregion
}

/// <summary>
/// Represents a sensitive part of a GitLab Token.
/// </summary>
[Serializable]
public sealed record GitLabPersonalTokenSecret(string AccessToken);


/// <summary>
/// Represents a token object for GitLab API.
/// </summary>
[Serializable]
public sealed record GitLabPersonalTokenCredentialsMessage
    : GitLabCredentialsMessage
{
    /// <summary>
    /// Fixes the type to PersonalToken, the value the JsonDerivedType mapping on the base expects
    /// for this record.
    /// </summary>
    public GitLabPersonalTokenCredentialsMessage(string Domain, GitLabPersonalTokenSecret Secret) :
        base(CredentialsType.PersonalToken, Domain) =>
        this.Secret = Secret;
    
    /// <summary>
    /// Token value
    /// </summary>
    [JsonConverter(typeof(JsonStringConverter<GitLabPersonalTokenSecret>))]
    public GitLabPersonalTokenSecret Secret { get; init; }
    
    /// <summary>
    /// A version of <see cref="Secret"/> that acts as a long-live Personal Token.
    /// </summary>
    [JsonIgnore]
    public string AccessToken => Secret?.AccessToken ?? 
        throw new InvalidCredentialsPayloadException(typeof(GitLabPersonalTokenCredentialsMessage), nameof(Secret));

    #region Generated code
    /// <summary>
    /// Gives this sealed record its own equality tag, so it never equals a different
    /// GitLabCredentialsMessage subtype.
    /// </summary>
    protected override System.Type EqualityContract
    {
        get
        {
            return typeof(GitLabPersonalTokenCredentialsMessage);
        }
    }

    public override string ToString()
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.Append("GitLabPersonalTokenCredentialsMessage");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Secret = ");
        // The token is masked, so a logged or interpolated message does not expose it.
        builder.Append("***");
        // Writing a literal instead of reading AccessToken means ToString neither exposes the
        // token nor throws when Secret is null.
        builder.Append(", AccessToken = ");
        builder.Append("***");
        return true;
    }

    public override int GetHashCode()
    {
        // GitLabPersonalTokenSecret is a record, so two messages with the same domain and the same
        // token string hash alike.
        return (base.GetHashCode() * -1521134295) + global::System.Collections.Generic.EqualityComparer<GitLabPersonalTokenSecret>.Default.GetHashCode(this.Secret);
    }

    public bool Equals(GitLabPersonalTokenCredentialsMessage? other)
    {
        // Equality includes the token value, so two messages that share a domain but hold
        // different tokens are unequal.
        return (object)this == other || (base.Equals((GitLabCredentialsMessage?)other) && global::System.Collections.Generic.EqualityComparer<GitLabPersonalTokenSecret>.Default.Equals(this.Secret, other.Secret));
    }

    /// <summary>
    /// Private because the record is sealed; `with` still uses it to copy Secret after the base
    /// copies Domain.
    /// </summary>
    private GitLabPersonalTokenCredentialsMessage(GitLabPersonalTokenCredentialsMessage original)
        : base(original)
    {
        this.Secret = original.Secret;
    }

    public void Deconstruct(out string Domain, out GitLabPersonalTokenSecret Secret)
    {
        Domain = this.Domain;
        Secret = this.Secret;
    }
    #endregion
}

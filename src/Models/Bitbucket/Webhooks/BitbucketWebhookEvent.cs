/*
 * Base for Bitbucket webhook payloads from Data Center and Cloud. Each derived event supplies the
 * repository, reference, path, user and generic event kind. A static constructor maps event-type
 * strings to model types, one map per hosting flavor, and publishes the combined keys. Text output
 * lists the abstract properties, and equality looks only at the runtime type.
 */
using System.Text;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Webhooks.Cloud;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Webhooks.DataCenter;

namespace Jalridex.Mddso.SourceCode.Models.Bitbucket.Webhooks;

/// <summary>
/// Define information about webhook event request model
/// </summary>
public abstract record BitbucketWebhookEvent
{
	/// <summary>
	/// Maps Data Center webhook event types to their model classes.
	/// </summary>
	private static readonly Dictionary<string, Type> DataCenterEventTypeToClassMap;

	/// <summary>
	/// Maps Cloud webhook event types to their model classes.
	/// </summary>
	private static readonly Dictionary<string, Type> CloudEventTypeToClassMap;

	/// <summary>
	/// Holds the two Data Center keys followed by the three Cloud keys, five strings in all.
	/// </summary>
	public static readonly IReadOnlyList<string> SupportedEventTypes;

	protected BitbucketWebhookEvent() {}

	public abstract string RepositoryId { get; }

	public abstract string RepositoryName { get; }

	public abstract string RepositoryReferenceName { get; }

	public abstract string RepositoryPath { get; }

	public abstract string UserName { get; }

	public abstract GenericBitbucketEventKind GenericEventKey { get; }

	#region Initialization

	static BitbucketWebhookEvent()
	{
		DataCenterEventTypeToClassMap = new Dictionary<string, Type>
        {
            { "repo:refs_changed", typeof(BitbucketRefsChangedWebhookEvent) },
            { "pr:opened", typeof(BitbucketPullRequestOpenedWebhookEvent) },
        };

		CloudEventTypeToClassMap = new Dictionary<string, Type>
        {
            { "repo:push", typeof(BitbucketRepoPushWebhookEvent) },
            { "pullrequest:created", typeof(BitbucketPullRequestCreatedWebhookEvent) },
            { "pullrequest:fulfilled", typeof(BitbucketPullRequestFulfilledWebhookEvent) },
        };

		// Runs after both maps are filled, because the spread reads their keys.
		SupportedEventTypes = [.. DataCenterEventTypeToClassMap.Keys, .. CloudEventTypeToClassMap.Keys];
	}

	#endregion

	#region toString

	public override string ToString()
	{
		var builder = new StringBuilder();
		builder.Append("BitbucketWebhookEvent");
		builder.Append(" { ");
		// PrintMembers appends every abstract property value; derived types that do not override
		// ToString still print under the base name.
		if (PrintMembers(builder)) builder.Append(' ');
		builder.Append('}');
		return builder.ToString();
	}

	protected virtual bool PrintMembers(StringBuilder builder)
	{
		// Throws InsufficientExecutionStackException before recursion into deeply nested members
		// can overflow the stack.
		System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append("RepositoryId = "); builder.Append(this.RepositoryId);
		builder.Append(", RepositoryName = "); builder.Append(this.RepositoryName);
		builder.Append(", RepositoryReferenceName = "); builder.Append(this.RepositoryReferenceName);
		builder.Append(", RepositoryPath = "); builder.Append(this.RepositoryPath);
		builder.Append(", UserName = "); builder.Append(this.UserName);
		builder.Append(", GenericEventKey = "); builder.Append(GenericEventKey.ToString());
		return true;
	}

	#endregion

	#region boilerPlateCode
	/// <summary>
	/// Hashes only the runtime type, so it agrees with Equals.
	/// </summary>
	public override int GetHashCode()
	{
		return EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
	}
	
	/// <summary>
	/// Two events of the same concrete type are equal even when their repository or user values
	/// differ.
	/// </summary>
	public virtual bool Equals(BitbucketWebhookEvent? other)
	{
		return ReferenceEquals(this, other) || (other is not null && EqualityContract ==  other.EqualityContract);
	}

	protected BitbucketWebhookEvent(BitbucketWebhookEvent original)
	{
	}

	#endregion
}

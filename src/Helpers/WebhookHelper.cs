using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Jalridex.Mddso.SourceCode.Exceptions.Bitbucket;
using Jalridex.Mddso.SourceCode.Exceptions.GitHub;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Webhooks;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Webhooks.Cloud;
using Jalridex.Mddso.SourceCode.Models.Bitbucket.Webhooks.DataCenter;
using Jalridex.Mddso.SourceCode.Models.GitHub.Webhooks;
using Jalridex.Mddso.SourceCode.Models.GitLab.Webhooks;

namespace Jalridex.Mddso.SourceCode.Helpers;

public static class WebhookHelper
{
    /// <summary>
    /// Cap on characters kept when logging a payload; longer payloads keep 2000 characters plus
    /// "...".
    /// </summary>
    private const int LogPayloadLength = 2000;
    
    public static ILogger? Logger { get; set; }
    
    /// <summary>
    /// A console logger is always created, so Logger is non-null unless a caller later sets it to
    /// null.
    /// </summary>
    static WebhookHelper()
    {
        Logger = LoggerFactory.Create(builder => builder.AddConsole()).CreateLogger("WebhookHelper");
    }

    public static string TruncateLogPayload(string payload) => 
        payload.Length > LogPayloadLength ? payload[..LogPayloadLength] + "..." : payload;

    /// <summary>
    /// Builds the event-name map by instantiating every concrete subclass of T in this assembly, so
    /// each one needs a public parameterless constructor and an EventType property. Two classes
    /// with the same EventType make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, Type> GetEventTypeToClassMap<T>() where T : class
    {
        return Assembly.GetExecutingAssembly().GetTypes()
            .Where(type => type is { IsClass: true, IsAbstract: false } && type.IsSubclassOf(typeof(T)))
            .ToDictionary(type => (string)((dynamic)Activator.CreateInstance(type))!.EventType, type => type);
    }

    /// <summary>
    /// Rebuilds the reflection map on each call; the order of the returned names is not guaranteed.
    /// </summary>
    public static List<string> GetSupportedEvents<T>() where T : class
    {
        var map = GetEventTypeToClassMap<T>();
        return map.Keys.ToList();
    }
    
    /// <summary>
    /// Returns null if the deserialized object is not a T. Malformed JSON throws JsonException from
    /// Parse before any type check.
    /// </summary>
    public static T ParseEvent<T>(string payload) where T : class
    {
        // Validate the payload
        if (string.IsNullOrEmpty(payload)) throw new InvalidOperationException("JSON payload cannot be null or empty.");

        // Disposed at the end of the method; root must not be used after that.
        using var jsonDocument = JsonDocument.Parse(payload);

        var root = jsonDocument.RootElement;

        switch (typeof(T))
        {
            // GitLab payloads name their type in object_kind, which is looked up in the reflection
            // map.
            case not null when typeof(T) == typeof(GitLabWebhookEvent):
            {
                // Extract the event type
                if (!root.TryGetProperty("object_kind", out var eventTypeElement) || eventTypeElement.ValueKind != JsonValueKind.String)
                    throw new InvalidOperationException("Missing or invalid 'event_type' field in payload.");

                var eventType = eventTypeElement.GetString() ?? throw new InvalidOperationException("'event_type' json property is not a string literal!");

                // Get the mapping of event types to classes
                var eventTypeToClassMap = GetEventTypeToClassMap<T>();

                // Check if the event type exists in the mapping
                if (!eventTypeToClassMap.TryGetValue(eventType, out var classType)) throw new InvalidOperationException($"Unsupported event type: {eventType}");

                // Ensure the class type matches the expected type
                if (!classType.IsSubclassOf(typeof(T))) throw new InvalidOperationException($"Event type does not match the expected type: {typeof(T).Name}");

                // Deserialize the payload to the appropriate class
                var webhookEvent = JsonSerializer.Deserialize(payload, classType);

                // Return the deserialized object
                return webhookEvent as T;
            }
            // Data Center payloads carry eventKey; Cloud payloads do not, so the event type is
            // inferred from their properties.
            case not null when typeof(T) == typeof(BitbucketWebhookEvent):
            {
                bool isDataCenter = false;
                string eventType;

                // Bitbucket Cloud and Data Center differ in how their json is structured
                // For Cloud, we can detect the event type by checking for the presence of certain properties (like "push", "pullrequest", etc.), the problem is that 
                // when a pull request event is triggered and the branch where the PR wants to merge has some activity, (lets say PR branch is `feature/killer-robots` and the branch where feature has some activity is `develop`, the activity things refers to pushes)
                // 2 webhook events are triggered, one for the PR activity and another for the push activity on develop branch. In this case, we cannot rely on the presence of "push" property alone.
                // Data Center payloads carry an `eventKey` property, which is used to determine the event type.
                // Cloud payloads do not carry it, so its absence is used as a fallback to detect a Cloud event from the properties present.
                // This is not a bulletproof solution but it works for now.

                if (root.TryGetProperty("eventKey", out var propertyElement))
                {
                    // Data Center event
                    isDataCenter = true;
                    // A JSON null eventKey throws here; any other non-string value makes GetString
                    // throw InvalidOperationException.
                    eventType = propertyElement.GetString() ?? throw new InvalidOperationException($"Internal webhook error: Bitbucket Cloud `event key` parameter is missing!");
                }  
                else
                {
                    // Cloud event
                    isDataCenter = false;
                    // Throws BitbucketWebhookException when no known Cloud shape matches.
                    eventType = DetectCloudEventType(root);
                }

                // Event names without a matching class throw InvalidOperationException.
                var webhookEvent = DeserializeBitbucketEvent(payload, eventType, isDataCenter);
                return webhookEvent as T;
            }
            // GitHub payloads are recognised by their shape alone, without any event-name field.
            case not null when typeof(T) == typeof(GitHubWebhookEvent):
            {
                var webhookEvent = DetectGitHubEvent(root, payload);
                return webhookEvent as T;
            }
            // Only the GitLab, Bitbucket and GitHub base event types are supported.
            default:
                throw new InvalidOperationException($"Unsupported type: {typeof(T).Name}");
        }
    }
    
    /// <summary>
    /// Detects the specific type of a GitHub webhook event from the given JSON root.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This method analyzes the structure of the provided JSON document to identify
    /// whether the event corresponds to a known GitHub webhook type such as:
    /// </para>
    /// <list type="bullet">
    /// <item><description>pull_request</description></item>
    /// <item><description>push</description></item>
    /// <item><description>create_branch</description></item>
    /// </list>
    /// <para>
    /// The detection logic relies on presence of specific properties defined in the 
    /// <see cref="GitHubJsonProperties"/> class, ensuring consistent and maintainable property checks.
    /// </para>
    /// </remarks>
    /// <param name="root">The root JSON element representing the decoded webhook payload.</param>
    /// <returns>
    /// A <see cref="GitHubWebhookEvent"/> instance representing the detected webhook type.
    /// </returns>
    /// <exception cref="GitHubWebhookException">
    /// Thrown if the webhook payload does not match any known GitHub event structure.
    /// </exception>
    private static GitHubWebhookEvent DetectGitHubEvent(JsonElement root, string payload)
    {
        // Checked first because pull-request payloads take priority over the push and branch
        // checks below.
        if (root.TryGetProperty(GitHubJsonProperties.PullRequest, out _))
        {
            Logger.LogDebug("Detected GitHub webhook type: pull_request");
            return JsonSerializer.Deserialize<GitHubWebhookPullRequestEvent>(payload);
        }

        // Both head_commit and ref are required, which keeps branch-create payloads that carry ref
        // out of this branch.
        if (root.TryGetProperty(GitHubJsonProperties.HeadCommit, out _) && root.TryGetProperty("ref", out _))
        {
            Logger.LogDebug("Detected GitHub webhook type: push");
            return JsonSerializer.Deserialize<GitHubWebhookPushEvent>(payload);
        }

        // Only created branches match; a ref_type other than "branch" or a false created flag
        // falls through to the exception. A non-boolean created value makes GetBoolean throw.
        if (root.TryGetProperty(GitHubJsonProperties.RefType, out var refType) &&
            refType.GetString() == "branch" &&
            root.TryGetProperty(GitHubJsonProperties.Created, out var created) &&
            created.GetBoolean())
        {
            Logger.LogDebug("Detected GitHub webhook type: create_branch");
            return JsonSerializer.Deserialize<GitHubWebhookBranchCreatedEvent>(payload);
        }

        Logger.LogWarning("No matching GitHub webhook event type found in payload.");
        throw new GitHubWebhookException("Unknown GitHub webhook event structure.");
    }
    
    /// <summary>
    /// Detects the type of Bitbucket Cloud webhook event based on properties found in the JSON payload.
    /// </summary>
    /// <param name="root">The root JSON element of the webhook event.</param>
    /// <returns>
    /// A string representing the detected event type. Possible values include:
    /// - "repo:push" for Bitbucket Cloud push event
    /// - "pullrequest:created" for new pull request event
    /// - "pullrequest:fulfilled" for merged pull request event
    /// </returns>
    /// <remarks>
    /// This method checks for the presence of top-level properties in the JSON to determine the type of event.
    /// The property names are defined in <see cref="BitbucketJsonProperties"/> to avoid hardcoding.
    /// </remarks>
    /// <exception cref="BitbucketWebhookException">
    /// Thrown if the pull request state is unsupported or the event does not match known Cloud event patterns.
    /// </exception>
    private static string DetectCloudEventType(JsonElement root)
    {
        // Only presence is tested; the values of push, repository and actor are not inspected.
        var hasPush = root.TryGetProperty(BitbucketJsonProperties.Push, out _);
        var hasPr = root.TryGetProperty(BitbucketJsonProperties.PullRequest, out var pr);
        var hasRepo = root.TryGetProperty(BitbucketJsonProperties.Repository, out _);
        var hasActor = root.TryGetProperty(BitbucketJsonProperties.Actor, out _);

        // Push to branch event
        if (hasPush && hasRepo && hasActor)
            return "repo:push";

        // Pull request activity event
        if (hasPr && hasRepo && hasActor)
        {
            // Throws KeyNotFoundException if the pull request has no state, and
            // InvalidOperationException if state is not a string.
            var state = pr.GetProperty(BitbucketJsonProperties.State).GetString();
            return state switch
            {
                "OPEN" => "pullrequest:created",
                "MERGED" => "pullrequest:fulfilled",
                _ => throw new BitbucketWebhookException($"Unsupported pull request state: {state}")
            };
        }

        // Payloads lacking repository or actor end here even when push or pullrequest is present.
        throw new BitbucketWebhookException("Unsupported Bitbucket Cloud event.");
    }

    /// <summary>
    /// Deserializes a Bitbucket webhook payload into its corresponding event type based on whether it comes from Data Center or Cloud.
    /// </summary>
    /// <param name="json">The raw JSON string of the webhook payload.</param>
    /// <param name="eventType">The event type as determined from the payload (e.g., "repo:push", "pr:opened").</param>
    /// <param name="isDataCenter">Indicates whether the payload is from Bitbucket Data Center (true) or Cloud (false).</param>
    /// <returns>A deserialized instance of <see cref="BitbucketWebhookEvent"/> corresponding to the event type and source.</returns>
    /// <exception cref="InvalidOperationException">Thrown when an unsupported event type is encountered.</exception>
    private static BitbucketWebhookEvent DeserializeBitbucketEvent(string json, string eventType, bool isDataCenter)
    {
        // Data Center and Cloud use different event names, so the same name is matched only within
        // its own platform.
        return isDataCenter
            ? eventType switch
            {
                "repo:refs_changed" => JsonSerializer.Deserialize<BitbucketRefsChangedWebhookEvent>(json),
                "pr:opened" => JsonSerializer.Deserialize<BitbucketPullRequestOpenedWebhookEvent>(json),
                _ => throw new InvalidOperationException($"Unsupported Bitbucket DataCenter event type: {eventType}")
            }
            : eventType switch
            {
                "repo:push" => JsonSerializer.Deserialize<BitbucketRepoPushWebhookEvent>(json),
                "pullrequest:created" => JsonSerializer.Deserialize<BitbucketPullRequestCreatedWebhookEvent>(json),
                "pullrequest:fulfilled" => JsonSerializer.Deserialize<BitbucketPullRequestFulfilledWebhookEvent>(json),
                _ => throw new InvalidOperationException($"Unsupported Bitbucket Cloud event type: {eventType}")
            };
    }
    
    /// <summary>
    /// Contains constants for the main property names used to identify Bitbucket Cloud webhook event types.
    /// </summary>
    private static class BitbucketJsonProperties
    {
        public const string Push = "push";
        public const string PullRequest = "pullrequest";
        public const string Repository = "repository";
        public const string Actor = "actor";
        public const string State = "state";
    }

    /// <summary>
    /// Contains constants for the main property names used to identify GitHub event types.
    /// </summary>
    private static class GitHubJsonProperties
    {
        public const string PullRequest = "pull_request";
        public const string HeadCommit = "head_commit";
        public const string RefType = "ref_type";
        public const string Created = "created";
    }
}

/*
 * Holds fixed values for calling a Gitea server's REST API: endpoint paths built at compile time
 * from one shared prefix, a default host, a page size cap, and message texts. Most messages come
 * in pairs. One holds named placeholders such as {repositoryName}, which suit a structured logging
 * template. The other ends in ExceptionMessage and holds positional {0}-style slots, which suit
 * string.Format. The two forms are not interchangeable, because string.Format rejects named
 * placeholders.
 */
namespace Jalridex.Mddso.SourceCode.Constants;

public static class GiteaConstants
{
    // Gitea API base path
    private const string GiteaApiUrl = "/api/v1";

    /// <summary>
    /// Ends with a slash, and each API path below starts with one, so plain string concatenation of
    /// the two yields a doubled slash.
    /// </summary>
    public const string DefaultGiteaDomain = "https://gitea.com/";
    /// <summary>
    /// Allowed as a const because GiteaApiUrl is itself const; it resolves to "/api/v1/repos".
    /// </summary>
    public const string RepositoryApiUrl = $"{GiteaApiUrl}/repos";
    /// <summary>
    /// Resolves to "/api/v1/user", the endpoint that describes the account owning the credentials.
    /// </summary>
    public const string UserApiUrl = $"{GiteaApiUrl}/user";
    /// <summary>
    /// Upper bound on items per page; fetching 250 items at this size takes three requests of 100,
    /// 100 and 50.
    /// </summary>
    public const int MaxPageSize = 100;

    public static class Messages
    {
        public const string NoRepositoriesFound = "No repositories found";
        public const string NoBranchesFound = "No branches found";
        /// <summary>
        /// Has a named placeholder and no positional twin, so it fits only a log template;
        /// string.Format would throw FormatException on it.
        /// </summary>
        public const string NoFileMetadataFound = "No metadata found for file {filePath}";
        public const string InvalidGiteaCredentials = "Given Gitea credentials are not valid or expired!";
        public const string InvalidGiteaCredentialsType = "Invalid credentials type for Gitea";
        public const string GiteaCredentialsValidationError = "Unexpected error occurred when trying to validate Gitea service credentials.";
        public const string GiteaRepositoriesEnumeratedSuccessfully = "Gitea repositories enumerated successfully";
        public const string GiteaRepositoriesEnumerationError = "Unexpected error occurred when enumerating Gitea repositories";
        public const string GiteaBranchesEnumerationError = "Unexpected error occurred when enumerating Gitea branches";
        public const string CouldNotRetrieveServiceName = "Could not retrieve Service name based on the given credentials during connection update";

        public const string FailedToListRepositories = "Failed to list Gitea repositories";
        /// <summary>
        /// string.Format fills {0}; with the detail "timeout" it reads "Failed to list Gitea
        /// repositories: timeout".
        /// </summary>
        public const string FailedToListRepositoriesExceptionMessage = "Failed to list Gitea repositories: {0}";

        public const string FailedToDeserializeRepositorySearchResponse = "Failed to deserialize Gitea repository search response";
        public const string FailedToDeserializeRepositorySearchResponseExceptionMessage = "Failed to deserialize Gitea repository search response: {0}";

        public const string FailedToGetAuthenticatedUser = "Could not retrieve authenticated user with the provided Gitea credentials";
        public const string FailedToGetAuthenticatedUserExceptionMessage = "Could not retrieve authenticated user with the provided Gitea credentials: {0}";

        public const string FailedToDeserializeAuthenticatedUserResponse = "Failed to deserialize Gitea authenticated user response";
        public const string FailedToDeserializeAuthenticatedUserResponseExceptionMessage = "Failed to deserialize Gitea authenticated user response: {0}";

        public const string FailedToGetRepository = "Failed to get Gitea repository {repositoryName}";
        /// <summary>
        /// Expects two arguments in this order: repository name, then error detail.
        /// </summary>
        public const string FailedToGetRepositoryExceptionMessage = "Failed to get Gitea repository '{0}': {1}";

        public const string FailedToDeserializeRepositoryResponse = "Failed to deserialize Gitea repository response for {repositoryName}";
        public const string FailedToDeserializeRepositoryResponseExceptionMessage = "Failed to deserialize Gitea repository response for '{0}': {1}";

        public const string FailedToGetBranches = "Failed to get Gitea branches for {repositoryName}";
        public const string FailedToGetBranchesExceptionMessage = "Failed to get branches for '{0}': {1}";

        public const string FailedToDeserializeBranchesResponse = "Failed to deserialize Gitea branches response for {repositoryName}";
        public const string FailedToDeserializeBranchesResponseExceptionMessage = "Failed to deserialize branches response for '{0}': {1}";

        public const string FailedToGetFileMetadata = "Failed to get Gitea file metadata for {filePath} in repository {repositoryName}";
        /// <summary>
        /// Expects three arguments in order: file path, repository name, error detail; passing
        /// fewer makes string.Format throw FormatException.
        /// </summary>
        public const string FailedToGetFileMetadataExceptionMessage = "Failed to get Gitea file metadata for '{0}' in repository '{1}': {2}";

        public const string FailedToDeserializeFileMetadataResponse = "Failed to deserialize Gitea file metadata response for {filePath} in repository {repositoryName}";
        public const string FailedToDeserializeFileMetadataResponseExceptionMessage = "Failed to deserialize Gitea file metadata response for '{0}' in repository '{1}': {2}";

        public const string FailedToDeleteFile = "Failed to delete Gitea file {filePath} in repository {repositoryName}";
        public const string FailedToDeleteFileExceptionMessage = "Failed to delete Gitea file '{0}' in repository '{1}': {2}";

        /// <summary>
        /// Plain texts without placeholders, usable as they are in either a log call or an
        /// exception.
        /// </summary>
        public const string RequiredRepositoryFullNameError = "Repository full name is required";
        public const string RequiredBranchError = "Branch is required";
    }
}

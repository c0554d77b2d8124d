/*
 * Converts GitLab project data into DTOs: NGitLab SDK projects become GitLabProject models, and
 * those become GitLabRepository records tied to a connection. Text fields that are missing are
 * logged through ValidateRequiredField and replaced with "Unknown".
 */
using Microsoft.Extensions.Logging;
using Mddso.Common.Helpers;
using jalridex.mdcs.common;
using Jalridex.Mddso.SourceCode.Models.GitLab;
using NGitLab.Models;

namespace Jalridex.Mddso.SourceCode.Helpers.GitLab;

public static class GitLabRepositoryHelper
{
    /// <summary>
    /// Visibility becomes the visibility level's enum name in lower case.
    /// </summary>
    public static GitLabProject SdkProjectToGitLabProjectDto(Project project)
    {
        return new GitLabProject
        {
            Name = project.Name,
            Id = project.Id,
            Visibility = project.VisibilityLevel.ToString().ToLowerInvariant(),
            DefaultBranch = project.DefaultBranch,
            NameWithNamespace = project.NameWithNamespace,
            PathWithNamespace = project.PathWithNamespace,
            CreatedAt = project.CreatedAt,
            LastActivityAt = project.LastActivityAt,
            EmptyRepo = project.EmptyRepo,
        };
    }

    public static GitLabRepository GitLabProjectToRepositoryDto(GitLabProject project, string connectionName,
        ILogger logger)
    {
        // Name prefers PathWithNamespace and falls back to Name; when both are empty, the warning
        // still names PathWithNamespace. The Id combines the connection name with the numeric
        // project id.
        return new GitLabRepository
        {
            Name = ValidateRequiredField(project.PathWithNamespace ?? project.Name, "PathWithNamespace", logger) ??
                   "Unknown",
            Id = MetadataHelper.GenerateRepositoryId(connectionName, project.Id.ToString()),
            Private = !project.IsPublic,
            DefaultBranch = ValidateRequiredField(project.DefaultBranch, "DefaultBranch", logger) ?? "Unknown",
            NameWithNamespace = ValidateRequiredField(project.NameWithNamespace, "NameWithNamespace", logger) ??
                                "Unknown",
            PathWithNamespace = project.PathWithNamespace,
            CreatedAt = project.CreatedAt,
            LastActivityAt = project.LastActivityAt,
            EmptyRepo = project.EmptyRepo,
        };
    }

    public static List<GitLabRepository> GitLabProjectsToRepositoriesDto(List<GitLabProject> projects,
        string connectionName, ILogger logger)
    {
        return projects
            .Select(project => GitLabProjectToRepositoryDto(project, connectionName, logger))
            .ToList();
    }

    /// <summary>
    /// Null and empty count as missing, while whitespace is kept. A missing value logs a warning
    /// with the field name and returns null, so the caller supplies its own default.
    /// </summary>
    public static string? ValidateRequiredField(string? value, string fieldName, ILogger logger)
    {
        if (string.IsNullOrEmpty(value))
        {
            logger.LogWarning("GitLab project missing expected field: {FieldName}", fieldName);
            return null;
        }

        return value;
    }
}

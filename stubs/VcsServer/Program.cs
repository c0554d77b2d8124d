// Stand-in for the GitHub, GitLab, Bitbucket Cloud and Data Center, Azure DevOps and Gitea
// servers, which cannot be had here. Not part of the product. One loopback HTTP server over bare
// git repositories: every answer is computed from the repositories with the git CLI.
namespace Vcs;

/// <summary>
/// Serves VCS_DATA (repos/{owner}/{name}.git and users.json) on VCS_URL: each vendor's API routes
/// and clone and push under /git/.
/// </summary>
public static class VcsServer
{
    public const string DefaultUrl = "http://127.0.0.1:5090";

    public static void Main()
    {
        var data = Environment.GetEnvironmentVariable("VCS_DATA")
                   ?? throw new InvalidOperationException("VCS_DATA must name the data folder (stubs/VcsServer/example-data.sh builds one).");
        var app = Create(Environment.GetEnvironmentVariable("VCS_URL") ?? DefaultUrl, data);
        app.Run();
    }

    public static WebApplication Create(string url, string dataFolder)
    {
        if (!new Uri(url).IsLoopback)
        {
            throw new InvalidOperationException($"VCS_URL must be a loopback address: {url}");
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.WebHost.UseUrls(url);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = null);
        builder.Services.AddSingleton(new RepositoryStore(Path.Combine(dataFolder, "repos")));
        builder.Services.AddSingleton(new VcsUsers(Path.Combine(dataFolder, "users.json")));
        var app = builder.Build();

        app.Map("/git/{**path}", GitHttpBackend.Serve);
        app.MapGitHubRoutes();
        app.MapGitLabRoutes();
        app.MapBitbucketRoutes();
        app.MapAzureDevOpsRoutes();
        app.MapGiteaRoutes();
        return app;
    }
}

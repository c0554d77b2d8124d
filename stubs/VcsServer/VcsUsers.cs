// Stand-in for the hosts' accounts (part of stubs/VcsServer), not part of the product: the users
// of VCS_DATA/users.json and the one check of a request's Authorization header.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace Vcs;

/// <summary>
/// A GitHub App: its id, its installation's id and the public key of its private key (PEM).
/// </summary>
public sealed record VcsApp(string AppId, string InstallationId, string PublicKey);

public sealed record VcsUser(string Login, string? Password, string? Email, IReadOnlyList<string> Tokens, VcsApp? App);

public sealed class VcsUsers
{
    private readonly ConcurrentDictionary<string, VcsUser> _issuedTokens = new();

    public VcsUsers(string path) =>
        All = JsonSerializer.Deserialize<List<VcsUser>>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];

    public IReadOnlyList<VcsUser> All { get; }

    public VcsUser? FindByToken(string token) =>
        All.FirstOrDefault(u => u.Tokens.Contains(token)) ?? _issuedTokens.GetValueOrDefault(token);

    /// <summary>
    /// A new token that stands for the user (a GitHub App's installation token).
    /// </summary>
    public string IssueToken(VcsUser user)
    {
        var token = "issued-" + Guid.NewGuid().ToString("N");
        _issuedTokens[token] = user;
        return token;
    }

    /// <summary>
    /// The user of an Authorization header: Basic with a login or e-mail and its password, any
    /// name and a token, or a token and no password; Bearer or token with a token. Null for anything else.
    /// </summary>
    public VcsUser? Authenticate(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        var space = header.IndexOf(' ');
        if (space < 0)
        {
            return null;
        }

        var value = header[(space + 1)..].Trim();
        switch (header[..space].ToLowerInvariant())
        {
            case "basic":
                string pair;
                try
                {
                    pair = Encoding.UTF8.GetString(Convert.FromBase64String(value));
                }
                catch (FormatException)
                {
                    return null;
                }

                var colon = pair.IndexOf(':');
                if (colon < 0)
                {
                    return null;
                }

                var (name, secret) = (pair[..colon], pair[(colon + 1)..]);
                // GitHub also takes a token as the name with no password.
                return All.FirstOrDefault(u => (u.Login == name || u.Email == name) && u.Password is not null && u.Password == secret)
                       ?? FindByToken(secret) ?? (secret.Length == 0 ? FindByToken(name) : null);
            case "bearer":
            case "token":
                return FindByToken(value);
            default:
                return null;
        }
    }
}

public static class VcsAuthentication
{
    /// <summary>
    /// Answers 401 to a request that names no user (by the Authorization header, or by the
    /// vendor's own check); the handler reads the user with HttpContext.VcsUser().
    /// </summary>
    public static TBuilder RequireVcsUser<TBuilder>(this TBuilder builder, Func<HttpRequest, VcsUsers, VcsUser?>? authenticate = null)
        where TBuilder : IEndpointConventionBuilder =>
        builder.AddEndpointFilter(async (context, next) =>
        {
            var users = context.HttpContext.RequestServices.GetRequiredService<VcsUsers>();
            var user = authenticate is null ? users.Authenticate(context.HttpContext.Request) : authenticate(context.HttpContext.Request, users);
            if (user is null)
            {
                return Results.Unauthorized();
            }

            context.HttpContext.Items[typeof(VcsUser)] = user;
            return await next(context);
        });

    public static VcsUser VcsUser(this HttpContext context) => (VcsUser)context.Items[typeof(VcsUser)]!;
}

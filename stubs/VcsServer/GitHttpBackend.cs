// Stand-in for the hosts' git endpoints (part of stubs/VcsServer), not part of the product: clone
// and push of repos/{owner}/{name}.git through git http-backend under /git/.
using System.Diagnostics;
using System.Text;

namespace Vcs;

public static class GitHttpBackend
{
    /// <summary>
    /// An HttpContext item a route sets for a host's public repositories: a clone needs no user.
    /// </summary>
    public const string PublicRead = "vcs-public-read";

    /// <summary>
    /// Runs git http-backend as a CGI program for a user of users.json; a request without one
    /// answers 401 with a Basic challenge, which git answers with the URL's credentials.
    /// </summary>
    public static async Task Serve(HttpContext context, string? path, RepositoryStore store, VcsUsers users)
    {
        var user = users.Authenticate(context.Request);
        var publicRead = context.Items.ContainsKey(PublicRead) && context.Request.Query["service"] != "git-receive-pack" && path?.EndsWith("git-receive-pack") != true;
        if (user is null && !publicRead)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.Response.Headers.WWWAuthenticate = "Basic realm=\"git\"";
            return;
        }

        var request = context.Request;
        var start = new ProcessStartInfo("git", "http-backend")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            Environment =
            {
                ["GIT_PROJECT_ROOT"] = store.Root,
                ["GIT_HTTP_EXPORT_ALL"] = "1",
                ["PATH_INFO"] = "/" + path,
                ["REQUEST_METHOD"] = request.Method,
                ["QUERY_STRING"] = request.QueryString.Value?.TrimStart('?') ?? string.Empty,
                ["CONTENT_TYPE"] = request.ContentType ?? string.Empty,
                ["REMOTE_USER"] = user?.Login ?? "anonymous",
                ["REMOTE_ADDR"] = context.Connection.RemoteIpAddress?.ToString() ?? "127.0.0.1",
                ["GIT_PROTOCOL"] = request.Headers["Git-Protocol"].ToString(),
                ["HTTP_CONTENT_ENCODING"] = request.Headers.ContentEncoding.ToString()
            }
        };
        if (request.ContentLength is { } length)
        {
            start.Environment["CONTENT_LENGTH"] = length.ToString();
        }

        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var writing = Task.Run(async () =>
        {
            await request.Body.CopyToAsync(process.StandardInput.BaseStream);
            process.StandardInput.Close();
        });

        var output = process.StandardOutput.BaseStream;
        foreach (var header in await ReadHeaders(output))
        {
            var colon = header.IndexOf(':');
            var (name, value) = (header[..colon].Trim(), header[(colon + 1)..].Trim());
            if (name.Equals("Status", StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = int.Parse(value.Split(' ')[0]);
            }
            else
            {
                context.Response.Headers.Append(name, value);
            }
        }

        await output.CopyToAsync(context.Response.Body);
        await writing;
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
        {
            Console.Error.WriteLine($"git http-backend {path}: {await error}");
        }
    }

    /// <summary>
    /// The CGI header lines, up to the empty line; the stream is left at the body.
    /// </summary>
    private static async Task<List<string>> ReadHeaders(Stream output)
    {
        var headers = new List<string>();
        var line = new List<byte>();
        var one = new byte[1];
        while (await output.ReadAsync(one) == 1)
        {
            if (one[0] != '\n')
            {
                line.Add(one[0]);
                continue;
            }

            var text = Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
            if (text.Length == 0)
            {
                break;
            }

            headers.Add(text);
            line.Clear();
        }

        return headers;
    }
}

/*
 * Builds authenticated Octokit REST clients and GraphQL connections from GitHub credentials
 * messages. Personal-token credentials use the stored access token directly. App credentials take
 * two steps: an RS256-signed JWT with the app id as issuer authenticates a temporary client, and
 * that client exchanges the JWT for an installation access token. The installation token then
 * authenticates the returned client or connection, and the exchange blocks synchronously on the
 * async Octokit call.
 */
using Octokit;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using System;
using System.Dynamic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.IdentityModel.Tokens;
using Jalridex.Mddso.SourceCode.Exceptions.GitHub;

namespace Jalridex.Mddso.SourceCode.Factories.GitHub;

public sealed class GitHubClientFactory : IGitHubClientFactory
{
    public IGitHubClient CreateGitHubClient(GitHubCredentialsMessage storageCredentials, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only once, here at entry; the App token exchange further down
        // cannot be cancelled.
        cancellationToken.ThrowIfCancellationRequested();

        // Domain must be an absolute URI, otherwise the Uri constructor throws before any
        // credentials are chosen.
        var gitHubClient = new GitHubClient(new ProductHeaderValue("MDSecureSupplyChain"), new Uri(storageCredentials.Domain));
        
        // App credentials cause a network call to GitHub at this point; any other credentials
        // subtype throws ArgumentOutOfRangeException.
        gitHubClient.Credentials = storageCredentials switch
        {
            GitHubPersonalTokenCredentialsMessage patCredentials => new Credentials(patCredentials.AccessToken),
            GitHubAppCredentialsMessage appCredentials           => CreateGitHubAppCredentials(appCredentials),
            _ => throw new ArgumentOutOfRangeException(nameof(storageCredentials))
        };

        return gitHubClient;
    }

    public Octokit.GraphQL.Connection CreateGitHubConnection(GitHubCredentialsMessage storageCredentials, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        
        // The GraphQL connection takes a raw token string, so for App credentials the installation
        // token is taken back out of the Credentials object with GetToken.
        string token = storageCredentials switch
                       {
                           GitHubPersonalTokenCredentialsMessage patCredentials => patCredentials.AccessToken,
                           GitHubAppCredentialsMessage appCredentials           => CreateGitHubAppCredentials(appCredentials)
                                                                                  .GetToken(),
                           _ => throw new ArgumentOutOfRangeException(nameof(storageCredentials))
                       };
        var productHeaderValue = new Octokit.GraphQL.ProductHeaderValue("MDSecureSupplyChain");
        // As for the REST client, github.com keeps the public endpoint and any other domain is an
        // Enterprise server, whose GraphQL endpoint is /api/graphql.
        var domain = new Uri(storageCredentials.Domain);
        return domain.Host is "github.com" or "api.github.com"
            ? new Octokit.GraphQL.Connection(productHeaderValue, token)
            : new Octokit.GraphQL.Connection(productHeaderValue, new Uri(domain, "/api/graphql"), token);
    }

    /// <summary>
    /// Creates the GitHub App credentials
    /// </summary>
    /// <param name="storageCredentials">The <see cref="GitHubAppCredentialsMessage"/>instance.</param>
    /// <returns>The <see cref="Credentials"/> instance.</returns>
    private static Credentials CreateGitHubAppCredentials(GitHubAppCredentialsMessage storageCredentials)
    {
        // The JWT authenticates as the app itself, not as an installation, and it is used only
        // once, for the exchange below.
        string jwtToken = CreateJwtToken(storageCredentials);
        
        var creds = new Credentials(jwtToken, AuthenticationType.Bearer);
        
        // A separate client sends the JWT as a Bearer token to perform the exchange, and it is
        // dropped afterwards.
        GitHubClient gitHubClient = new GitHubClient(new ProductHeaderValue("MDSecureSupplyChain"), new Uri(storageCredentials.Domain))
                                    {
                                        Credentials = creds
                                    };
        // The installation id must convert to a 64-bit integer or Convert.ToInt64 throws.
        // GetAwaiter().GetResult() blocks the calling thread and rethrows the original exception
        // rather than an AggregateException.
        AccessToken? githubAppInstallationAccessToken = gitHubClient.GitHubApps.CreateInstallationToken(Convert.ToInt64(storageCredentials.GitHubAppInstallationId)).GetAwaiter().GetResult();
        if (githubAppInstallationAccessToken == null)
        {
            throw new GitHubCredentialsException("Unable to create GitHub App installation token");
        }
        // The installation token is wrapped as plain token credentials with Octokit's default
        // authentication type, not Bearer.
        return new Credentials(githubAppInstallationAccessToken.Token);
    }

    /// <summary>
    /// Creates the JWT token
    /// </summary>
    /// <param name="storageCredentials">The <see cref="GitHubAppCredentialsMessage"/> instance.</param>
    /// <returns>The JWT Token.</returns>
    private static string CreateJwtToken(GitHubAppCredentialsMessage storageCredentials)
    {
        var jwtTokenHandler = new JwtSecurityTokenHandler();
        // The only explicit claim is iss, set to the app id. The descriptor adds exp, and the
        // handler fills iat and nbf by default.
        var claims = new[]
                     { 
                         new Claim("iss", storageCredentials.AppId)
                     };
        
        using RSA rsa = RSA.Create();
        // PrivateKey must hold PEM text; ImportFromPem throws ArgumentException when no supported
        // key is found. The RSA object is disposed when the method returns, after the token has
        // been written.
        rsa.ImportFromPem(storageCredentials.PrivateKey);
            
        // Signature provider caching is turned off because the RSA key is disposed at method end.
        // With caching on, a later token could reuse a provider that holds the disposed key.
        var signingCredentials = new SigningCredentials(new RsaSecurityKey(rsa), SecurityAlgorithms.RsaSha256)
                                 {
                                     CryptoProviderFactory = new CryptoProviderFactory
                                                             {
                                                                 CacheSignatureProviders = false
                                                             }
                                 };

        // Expiry is ten minutes after creation, measured in UTC.
        var tokenDescriptor = new SecurityTokenDescriptor
                              {
                                  Subject = new ClaimsIdentity(claims),
                                  Expires = DateTime.UtcNow.AddMinutes(10),
                                  SigningCredentials = signingCredentials
                              };
        // CreateToken signs the token, and WriteToken turns it into the compact
        // header.payload.signature string sent as the Bearer value.
        SecurityToken securityToken=jwtTokenHandler.CreateToken(tokenDescriptor);
        return jwtTokenHandler.WriteToken(securityToken);
    }
}

using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Mddso.Common.Classes;
using NGitLab;

namespace Jalridex.Mddso.SourceCode.Factories.GitLab;

/// <summary>
/// NGitLab request options that attach this service's certificate check to every request, sync or
/// async.
/// </summary>
public class CustomRequestOptions : RequestOptions
{
    /// <summary>
    /// Read once per process at type initialisation.
    /// </summary>
    private static readonly bool IgnoreSslValidation = CommonEnvironmentVariables.IsSslCertificateValidationIgnored;

    /// <summary>
    /// Passes zero, TimeSpan.Zero and true to the NGitLab base options.
    /// </summary>
    public CustomRequestOptions() : base(0, TimeSpan.Zero, true)
    {
    }

    // Synchronous GetResponse
    public override WebResponse GetResponse(HttpWebRequest request)
    {
        // The callback must be set before the base call sends the request.
        request.ServerCertificateValidationCallback = ValidateCertificate;
        return base.GetResponse(request);
    }

    // Asynchronous GetResponseAsync
    public override async Task<WebResponse> GetResponseAsync(HttpWebRequest request, CancellationToken cancellationToken)
    {
        request.ServerCertificateValidationCallback = ValidateCertificate;

        return await base.GetResponseAsync(request, cancellationToken);
    }

    /// <summary>
    /// Returns true unconditionally when the ignore setting is on; otherwise a host name mismatch
    /// fails the check, the chain is rebuilt against system roots and any chain status entry fails
    /// it too.
    /// </summary>
    private static bool ValidateCertificate(object sender, X509Certificate? cert, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
    {
        if (IgnoreSslValidation)
        {
            return true; // Bypass SSL validation if the setting is enabled
        }

        // Perform standard chain validation if SSL ignore is not set
        if (cert == null || chain == null)
            return false;

        // Force the chain policy to trust only system CAs
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.System;

        // The host name is checked by the handshake's sslPolicyErrors; the chain by this rebuilt one.
        return !sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch) && chain.Build((X509Certificate2)cert) && chain.ChainStatus.Length == 0;
    }
}

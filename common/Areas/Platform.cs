using Mddso.Common.Classes;

namespace Mddso.Common
{
    /// <summary>
    /// A fresh client per call, so callers may set its address, timeout and headers; it skips
    /// certificate checks when the environment says so.
    /// </summary>
    public class HttpClientProvider(IHttpClientFactory httpClientFactory) : IHttpClientProvider
    {
        public HttpClient GetHttpClient() =>
            httpClientFactory.CreateClient(CommonEnvironmentVariables.IsSslCertificateValidationIgnored ? "InsecureClient" : "SecureClient");
    }
}

/*
 * Registers a protocol's discovery strategies in dependency injection keyed by ProtocolType, and
 * resolves the keyed workspace strategy back out. The file also maps each ArchiveType to its file
 * extension and holds UTF-8 Base64 string helpers. AddDiscoveryServices must have run for a
 * protocol before StrategyResolver can resolve it.
 */
using System.Text;
using Mddso.Common.Models;
using Mddso.Common.Services.Interfaces;
using Mddso.Common.Services.Interfaces.ServiceSpecific.Strategies;
using Mddso.Common.Services.Interfaces.StrategyResolvers;
using Microsoft.Extensions.DependencyInjection;

namespace Mddso.Common.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers a protocol's strategies under its ProtocolType, for the resolvers.
        /// </summary>
        public static IServiceCollection AddDiscoveryServices<TRefs, TContent, TWorkspace>(this IServiceCollection services, ProtocolType protocolType)
            where TRefs : class, IEnumerateReferencesStrategy
            where TContent : class, IEnumerateStorageContentStrategy
            where TWorkspace : class, IEnumerateWorkspaceStrategy
        {
            services.AddKeyedTransient<IEnumerateReferencesStrategy, TRefs>(protocolType);
            services.AddKeyedTransient<IEnumerateStorageContentStrategy, TContent>(protocolType);
            services.AddKeyedTransient<IEnumerateWorkspaceStrategy, TWorkspace>(protocolType);
            // The resolver itself is not keyed: one registration serves every protocol, because it
            // looks up the key on each call.
            services.AddTransient<IEnumerateWorkspaceStrategyResolver, StrategyResolver>();
            return services;
        }
    }

    /// <summary>
    /// Finds the strategy registered for a protocol.
    /// </summary>
    public class StrategyResolver(IServiceProvider serviceProvider) : IEnumerateWorkspaceStrategyResolver
    {
        /// <summary>
        /// GetRequiredKeyedService throws InvalidOperationException when no workspace strategy is
        /// keyed under the protocol.
        /// </summary>
        public IEnumerateWorkspaceStrategy ResolveEnumerateWorkspaceStrategy(ProtocolType protocolType) =>
            serviceProvider.GetRequiredKeyedService<IEnumerateWorkspaceStrategy>(protocolType);
    }

    public static class ArchiveTypeExtensions
    {
        /// <summary>
        /// Any value other than Zip or TarGz, such as an integer cast to ArchiveType, throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string GetExtension(this ArchiveType archiveType) => archiveType switch
        {
            ArchiveType.Zip => ".zip",
            ArchiveType.TarGz => ".tar.gz",
            _ => throw new ArgumentOutOfRangeException(nameof(archiveType), archiveType, null)
        };
    }

    public static class StringExtensions
    {
        public static string EncodeToBase64(this string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

        /// <summary>
        /// Reverses EncodeToBase64: "ab" encodes to "YWI=", which decodes back to "ab". Input that
        /// is not valid Base64 throws FormatException.
        /// </summary>
        public static string DecodeFromBase64(this string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));
    }
}

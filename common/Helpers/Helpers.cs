/*
 * Shared discovery helpers. They include case-insensitive JSON options and a converter for JSON
 * held inside a JSON string, and an opaque Base64 repository id with a parser for its native id.
 * There are paging conversions between offsets, cursors and host page numbers, plus reference
 * search, object hashing and UTC date parsing. Prioritized-repository filtering marks the entries
 * it uses as shown. DiscoveryHelperBase settles a storage's credentials, its own or else its
 * account's, before a subclass builds the discovery storage message.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using jalridex.mdss.core.infrastructure;
using Mddso.Common.Data.Repositories;
using Mddso.Common.Events;
using Mddso.Common.Events.Discovery;
using Mddso.Common.Models;
using Mddso.Common.Models.Pagination;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Microsoft.Extensions.Logging;

namespace Mddso.Common.Helpers
{
    public static class JsonSerializerHelper
    {
        /// <summary>
        /// One static instance shared by every caller; System.Text.Json makes options read-only
        /// after first use. AllowOutOfOrderMetadataProperties lets a type discriminator, such as
        /// DownloadObjectInformation's, appear after other properties.
        /// </summary>
        public static readonly JsonSerializerOptions CaseInsensitiveSerializerOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            AllowOutOfOrderMetadataProperties = true
        };
    }

    /// <summary>
    /// A repository id as the platform keeps it: the storage's name and the host's own id of the
    /// repository, in one opaque string.
    /// </summary>
    public static class MetadataHelper
    {
        private const char Separator = '|';

        /// <summary>
        /// For example, connection "gh" and native id "42" give the Base64 of "gh|42";
        /// GetRepoNativeId then reads back "42".
        /// </summary>
        public static string GenerateRepositoryId(string connectionName, string nativeId) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(connectionName + Separator + nativeId));

        public static string? GetRepoNativeId(this string? repositoryId)
        {
            if (string.IsNullOrEmpty(repositoryId))
            {
                return null;
            }

            // Base64 never decodes to more bytes than it has characters, so a buffer of the
            // string's length always fits.
            var bytes = new byte[repositoryId.Length];
            // Input that is not valid Base64 yields null rather than throwing.
            if (!Convert.TryFromBase64String(repositoryId, bytes, out var length))
            {
                return null;
            }

            var decoded = Encoding.UTF8.GetString(bytes, 0, length);
            // Splits at the last separator, so everything before it is dropped, even a name that
            // contains '|'. Decoded text with no separator gives null.
            var separator = decoded.LastIndexOf(Separator);
            return separator < 0 ? null : decoded[(separator + 1)..];
        }
    }

    /// <summary>
    /// Pages carry an offset (or a host's cursor) and the hash of the prioritized repositories
    /// that page belongs to.
    /// </summary>
    public static class PaginationHelper
    {
        public static Pagination? CreateNextPagination(Pagination? pagination, string prioritizedRepositoriesHash, string? cursor = null, bool isLastPage = false)
        {
            // A last page yields null, meaning there is no next page.
            if (isLastPage)
            {
                return null;
            }

            // Page advances by one, with a missing page counted as 0, so the first next page is 1.
            // PageSize and ContentFilter carry over, and the cursor is replaced by the one passed
            // in, not kept.
            return new Pagination
            {
                PageSize = pagination?.PageSize,
                Page = (pagination?.Page ?? 0) + 1,
                Cursor = cursor,
                ContentFilter = pagination?.ContentFilter,
                PrioritizedRepositoriesHash = prioritizedRepositoriesHash
            };
        }

        /// <summary>
        /// Null, non-numeric, zero or negative cursors all become offset 0: "-5" gives 0, and "30"
        /// gives 30.
        /// </summary>
        public static int ConvertCursorToOffset(string? cursor) =>
            int.TryParse(cursor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var offset) && offset > 0 ? offset : 0;

        /// <summary>
        /// The host's page holding the item at offset, with how many items of it to skip and take.
        /// </summary>
        public static PageBasedPagination ConvertOffsetToPageBasedPagination(int offset, int limit, int maximumTakeLimit = 100)
        {
            // take is limit clamped to 1..maximumTakeLimit, so a limit of 0 or less still takes 1.
            var take = Math.Clamp(limit, 1, maximumTakeLimit);
            var pageSize = take;
            // pageSize grows until the window offset..offset+take fits inside one host page. For
            // offset 25 and limit 10: size 10 gives 5+10>10, size 11 gives 3+10>11, and size 12
            // gives 1+10≤12. The result is page 3, skip 1, take 10, which covers items 25..34. At
            // maximumTakeLimit, growth stops even if the window still runs past the page's end.
            while (offset % pageSize + take > pageSize && pageSize < maximumTakeLimit)
            {
                pageSize++;
            }

            return new PageBasedPagination
            {
                Page = offset / pageSize + 1,
                PageSize = pageSize,
                SkipInsidePage = offset % pageSize,
                Take = take
            };
        }

        public static List<string> ApplyPageBasedPagination(List<string> references, Pagination? pagination)
        {
            // A null pagination, or a PageSize that is null, zero or negative, returns the same
            // list unpaged.
            if (pagination?.PageSize is not > 0)
            {
                return references;
            }

            // Pages are 1-based, and null, zero or negative pages count as 1. Page 3 with PageSize
            // 10 skips 20 and takes up to 10.
            var page = Math.Max(pagination.Page ?? 1, 1);
            return references.Skip((page - 1) * pagination.PageSize.Value).Take(pagination.PageSize.Value).ToList();
        }
    }

    public static class ReferenceSearchHelper
    {
        public static (List<string> Page, uint Total) SearchAndPaginate(IEnumerable<string> references, string? search, Pagination? pagination)
        {
            // Case-insensitive substring match; a null or empty search keeps every reference.
            var found = references
                .Where(reference => string.IsNullOrEmpty(search) || reference.Contains(search, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The total counts the matches before paging, so it can exceed the size of the
            // returned page.
            return (PaginationHelper.ApplyPageBasedPagination(found, pagination), (uint)found.Count);
        }
    }

    public static class ObjectHashHelper
    {
        /// <summary>
        /// SHA-256 of the value's JSON with default serializer options, as 64 uppercase hex
        /// characters. Equal hashes require identical JSON, so property order and serializer
        /// settings both matter.
        /// </summary>
        public static string ComputeObjectHash<T>(this T value) =>
            Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
    }

    public static class DateTimeParserHelper
    {
        /// <summary>
        /// Text without a zone is taken as UTC, and offsets are converted to UTC. Null or
        /// unparseable text gives null.
        /// </summary>
        public static DateTime? TryParseUtcDate(string? value) =>
            DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date)
                ? date
                : null;
    }

    /// <summary>
    /// Writes an object as a JSON string holding its JSON, and reads either form.
    /// </summary>
    public class JsonStringConverter<T> : JsonConverter<T>
    {
        public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A string token is parsed as nested JSON, while any other token is read in place.
            // Both paths ignore the caller's options and use the case-insensitive ones.
            if (reader.TokenType == JsonTokenType.String)
            {
                return JsonSerializer.Deserialize<T>(reader.GetString()!, JsonSerializerHelper.CaseInsensitiveSerializerOptions);
            }

            return JsonSerializer.Deserialize<T>(ref reader, JsonSerializerHelper.CaseInsensitiveSerializerOptions);
        }

        /// <summary>
        /// Always writes the string form, using default options, so Read takes it back through its
        /// string branch.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
            writer.WriteStringValue(JsonSerializer.Serialize(value));
    }

    /// <summary>
    /// The repositories of a storage that were scanned before, shown first when it is listed.
    /// </summary>
    public class RepositoryHelper(IScannedRepositoryRepository scannedRepositoryRepository)
    {
        public Task<List<PrioritizedRepositories>> GetScannedRepositories(string storageId, CancellationToken cancellationToken, bool includeShown = false) =>
            scannedRepositoryRepository.GetScannedRepositories(storageId, includeShown, cancellationToken);

        /// <summary>
        /// Keeps the repositories not shown before, and marks the prioritized ones among them as
        /// shown.
        /// </summary>
        public static ValidationResult<T> GetValidatedRepositories<T>(List<PrioritizedRepositories> prioritizedRepositories,
            List<RepositoriesToValidate<T>> repositoriesToValidate)
        {
            // Candidates keep their order. One whose prioritized entry was already shown is
            // skipped, one with no entry is always kept, and a matching entry that was not yet
            // shown is flagged shown in place, which changes the caller's list. For example,
            // prioritized A (shown) and B (not shown) with candidates A, B and C yields B and C,
            // and B becomes shown.
            var repositories = new List<T>();
            foreach (var candidate in repositoriesToValidate)
            {
                // FirstOrDefault, so with duplicate RepositoryIds only the first entry is read and
                // flagged.
                var prioritized = prioritizedRepositories.FirstOrDefault(repository => repository.RepositoryId == candidate.Id);
                if (prioritized is { WasShown: true })
                {
                    continue;
                }

                if (prioritized is not null)
                {
                    prioritized.WasShown = true;
                }

                repositories.Add(candidate.Repository);
            }

            return new ValidationResult<T> { Repositories = repositories, PrioritizedRepositories = prioritizedRepositories };
        }
    }

    public interface IDiscoveryHelper
    {
        Task<DiscoveryStorageMessage?> GetStorageMessage(StorageMessage? storageMessage, ProtocolType protocolType, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Builds the discovery's storage message from a storage, with credentials of its own or of
    /// its account.
    /// </summary>
    public abstract class DiscoveryHelperBase(
        IReadCachedProvider<AccountDto> accountCachedProvider,
        ICredentialsDeserializer credentialsDeserializer,
        ILogger logger) : IDiscoveryHelper
    {
        public async Task<DiscoveryStorageMessage?> GetStorageMessage(StorageMessage? storageMessage, ProtocolType protocolType, CancellationToken cancellationToken)
        {
            if (storageMessage is null)
            {
                return null;
            }

            // The storage's own credentials take precedence; the account is read only when those
            // are missing and an AccountId exists.
            var credentials = storageMessage.StorageCredentials;
            if (credentials is null && storageMessage.AccountId is not null)
            {
                var account = await accountCachedProvider.GetById(storageMessage.AccountId, cancellationToken);
                // A missing account, an account without credentials, or credentials that do not
                // deserialize for the protocol all log an error and return null.
                if (account?.Credentials is null || !credentialsDeserializer.TryDeserializeCredentials(account.Credentials, protocolType, out credentials))
                {
                    logger.LogError("No credentials for storage {StorageId}", storageMessage.Id);
                    return null;
                }
            }

            // Null when the storage has neither credentials nor an account. Only the storage name
            // reaches the subclass, wrapped in a GenericStorage.
            return credentials is null
                ? null
                : CreateDiscoveryStorageMessage(new GenericStorage { Name = storageMessage.Name }, protocolType, credentials);
        }

        /// <summary>
        /// Subclasses choose the storage type and the shape of the message; GetStorageMessage calls
        /// this only with non-null credentials.
        /// </summary>
        protected abstract DiscoveryStorageMessage CreateDiscoveryStorageMessage(GenericStorage storage, ProtocolType protocolType, CredentialsMessage credentials);
    }
}

namespace Mddso.Common.Helpers.SourceCode
{
    public static class SourceCodeHelper
    {
        /// <summary>
        /// The domain as an absolute address without a trailing slash; a bare host gets https.
        /// </summary>
        public static string NormalizeDomain(string domain, bool keepPath)
        {
            var value = domain.Trim();
            if (!value.Contains("://", StringComparison.Ordinal))
            {
                value = "https://" + value;
            }

            var uri = new Uri(value);
            return (keepPath ? uri.GetLeftPart(UriPartial.Path) : uri.GetLeftPart(UriPartial.Authority)).TrimEnd('/');
        }
    }

    public static class SourceCodeDefaultReferenceHelper
    {
        /// <summary>
        /// The host's default reference when it exists, else main or master, else the first.
        /// </summary>
        public static string Resolve(string? repoDefaultReference, IEnumerable<string> references)
        {
            var all = references.ToList();
            // The host's default is trusted when the list contains it, or when the list is empty
            // and nothing contradicts it.
            if (!string.IsNullOrEmpty(repoDefaultReference) && (all.Count == 0 || all.Contains(repoDefaultReference)))
            {
                return repoDefaultReference;
            }

            // The fallback order is the first main or master in list order, then the first
            // reference, then empty. For example, default "dev" with [feature, master] gives
            // "master".
            return all.FirstOrDefault(reference => reference is "main" or "master") ?? all.FirstOrDefault() ?? repoDefaultReference ?? string.Empty;
        }
    }

    public static partial class RegexExpressions
    {
        /// <summary>
        /// The scheme, a trailing slash and a www. prefix of a Bitbucket domain.
        /// </summary>
        [GeneratedRegex(@"^(https?://)?(www\.)?|/+$", RegexOptions.IgnoreCase)]
        public static partial Regex BitbucketDomainSyntax();
    }
}

namespace Mddso.Common.Data.Repositories
{
    public interface IScannedRepositoryRepository
    {
        /// <summary>
        /// includeShown controls whether repositories already marked as shown are returned as well.
        /// </summary>
        Task<List<PrioritizedRepositories>> GetScannedRepositories(string storageId, bool includeShown, CancellationToken cancellationToken);
    }
}

/*
 * Checks the shared pieces the source-code service builds on: reading credentials JSON into the
 * message type of each protocol, the storage type of each protocol, repository ids, offset-to-page
 * pagination and the bookkeeping for prioritized repositories. The deserializer is resolved from
 * one provider built once for the class. The factory and helper calls are static and need no
 * setup.
 */
using Jalridex.Mddso.SourceCode.Factories;
using Jalridex.Mddso.SourceCode.Models.AzureDevOps;
using Jalridex.Mddso.SourceCode.Models.Bitbucket;
using Jalridex.Mddso.SourceCode.Models.Gitea;
using Jalridex.Mddso.SourceCode.Models.GitHub;
using Jalridex.Mddso.SourceCode.Models.GitLab;
using Jalridex.Mddso.SourceCode.Models.Svn;
using Mddso.Common.Helpers;
using Mddso.Common.Models;
using Mddso.Common.Models.Pagination;
using Mddso.Common.Services.Interfaces.ServiceSpecific;
using Microsoft.Extensions.DependencyInjection;

namespace Jalridex.Mddso.SourceCode.Tests;

public class CoreTests
{
    /// <summary>
    /// Built from Program.AddService, so the tests resolve the same registrations the service runs
    /// with; it is static and shared by every test in the class.
    /// </summary>
    private static readonly ServiceProvider Services = Program.AddService(new ServiceCollection()).BuildServiceProvider();

    /// <summary>
    /// Each row pairs a protocol and its credentials JSON with the expected message type. The same
    /// CredentialsType number means different things per protocol: 1 is a GitHub App for GitHub but
    /// a token for GitLab, Gitea and Azure DevOps, so the protocol decides how the number is read.
    /// Secret is a JSON string nested inside the outer JSON.
    /// </summary>
    public static TheoryData<ProtocolType, string, Type> CredentialsPerProtocol => new()
    {
        { ProtocolType.GitHub, """{"CredentialsType":0,"Domain":"github.com","Secret":"{\"AccessToken\":\"t\"}"}""", typeof(GitHubPersonalTokenCredentialsMessage) },
        { ProtocolType.GitHub, """{"CredentialsType":1,"Domain":"github.com","Secret":"{\"AppId\":\"1\",\"GitHubAppInstallationId\":\"2\",\"PrivateKey\":\"k\"}"}""", typeof(GitHubAppCredentialsMessage) },
        { ProtocolType.GitLab, """{"CredentialsType":1,"Domain":"gitlab.com","Secret":"{\"AccessToken\":\"t\"}"}""", typeof(GitLabPersonalTokenCredentialsMessage) },
        { ProtocolType.Svn, """{"CredentialsType":0,"Username":"u","Domain":"http://127.0.0.1/svn","Secret":"{\"Password\":\"p\"}"}""", typeof(SvnBasicAuthCredentialsMessage) },
        { ProtocolType.AzureDevOps, """{"CredentialsType":1,"Organization":"org","Secret":"{\"AccessToken\":\"t\"}"}""", typeof(AzureDevOpsCredentialsMessage) },
        { ProtocolType.Gitea, """{"CredentialsType":1,"Domain":"gitea.local","Secret":"{\"AccessToken\":\"t\"}"}""", typeof(GiteaPersonalTokenCredentialsMessage) },
        { ProtocolType.Bitbucket, """{"CredentialsType":4,"Email":"a@b.c","Secret":"{\"ApiToken\":\"t\"}"}""", typeof(BitbucketCloudCredentialsMessage) },
        { ProtocolType.Bitbucket, """{"CredentialsType":5,"Domain":"bitbucket.local","Secret":"{\"AccessToken\":\"t\"}"}""", typeof(BitbucketDataCenterCredentialsMessage) },
    };

    [Theory]
    [MemberData(nameof(CredentialsPerProtocol))]
    public void Credentials_are_read_as_the_type_of_their_protocol(ProtocolType protocol, string json, Type expected)
    {
        var deserializer = Services.GetRequiredService<ICredentialsDeserializer>();

        // TryDeserializeCredentials reports success through its return value and hands the message
        // out through the out parameter.
        Assert.True(deserializer.TryDeserializeCredentials(json, protocol, out var credentials));
        // IsType demands the exact runtime type, not a base or derived one.
        Assert.IsType(expected, credentials);
    }

    /// <summary>
    /// The rows are a CredentialsType number no protocol knows, text that is not JSON, and
    /// LocalFolder refused even with a number other protocols accept. Each must give false and a
    /// null message rather than throw.
    /// </summary>
    [Theory]
    [InlineData(ProtocolType.GitLab, """{"CredentialsType":99,"Domain":"gitlab.com"}""")]
    [InlineData(ProtocolType.GitHub, "not json")]
    [InlineData(ProtocolType.LocalFolder, """{"CredentialsType":1}""")]
    public void Credentials_that_do_not_fit_are_refused(ProtocolType protocol, string json)
    {
        var deserializer = Services.GetRequiredService<ICredentialsDeserializer>();

        Assert.False(deserializer.TryDeserializeCredentials(json, protocol, out var credentials));
        Assert.Null(credentials);
    }

    [Fact]
    public void Storage_types_carry_each_protocol_number_and_unknown_protocols_throw()
    {
        var storageType = StorageTypeFactory.GetStorageType(ProtocolType.AzureDevOps);

        // Azure DevOps gets its display name, category 2, and 111 for both protocol and vendor
        // type.
        Assert.Equal(("Azure DevOps", 2, 111, 111), (storageType.Name, storageType.CategoryType, storageType.ProtocolType, storageType.VendorType));
        // Every protocol after LocalFolder in the enum must map to a storage type whose
        // ProtocolType is the enum's own integer value. A protocol with no factory entry would
        // throw and fail here.
        Assert.All(Enum.GetValues<ProtocolType>().Where(p => p > ProtocolType.LocalFolder),
            protocol => Assert.Equal((int)protocol, StorageTypeFactory.GetStorageType(protocol).ProtocolType));
        Assert.Throws<ArgumentException>(() => StorageTypeFactory.GetStorageType(ProtocolType.LocalFolder));
    }

    [Fact]
    public void Repository_ids_give_back_the_native_id()
    {
        // The storage name holds a pipe and the native id a slash, so the round trip must survive
        // both characters.
        var id = MetadataHelper.GenerateRepositoryId("my|storage", "owner/repo");

        Assert.Equal("owner/repo", MetadataHelper.GetRepoNativeId(id));
        // A string not made by GenerateRepositoryId yields null rather than an exception.
        Assert.Null(MetadataHelper.GetRepoNativeId("not an id!"));
    }

    [Fact]
    public void An_offset_maps_to_the_host_page_holding_it()
    {
        // Offset 25, take 10, capped at 100. The first check holds for any page size the helper
        // picks, for example page 3 of size 10 with 5 skipped gives (3-1)*10+5 = 25. The second
        // check keeps the skipped and taken items inside one host page.
        var page = PaginationHelper.ConvertOffsetToPageBasedPagination(25, 10, maximumTakeLimit: 100);

        Assert.Equal(25, (page.Page - 1) * page.PageSize + page.SkipInsidePage);
        Assert.True(page.SkipInsidePage + page.Take <= page.PageSize);
        // A null cursor means offset 0. A last page yields no next pagination. Otherwise the next
        // one carries the new cursor and keeps the content filter and the prioritized-repositories
        // hash.
        Assert.Equal(0, PaginationHelper.ConvertCursorToOffset(null));
        Assert.Null(PaginationHelper.CreateNextPagination(new Pagination(10, 1), "hash", "20", isLastPage: true));
        var next = PaginationHelper.CreateNextPagination(new Pagination(10, 1) { ContentFilter = "project" }, "hash", "20")!;
        Assert.Equal(("20", "project", "hash"), (next.Cursor, next.ContentFilter, next.PrioritizedRepositoriesHash));
    }

    [Fact]
    public void Prioritized_repositories_hash_changes_when_one_is_shown()
    {
        // Repository 1 is prioritized and not yet shown, while the validated 3 is in no
        // prioritized entry and passes as an ordinary repository.
        var repositories = new List<PrioritizedRepositories> { new() { RepositoryId = "1" }, new() { RepositoryId = "2" } };
        var before = ObjectHashHelper.ComputeObjectHash(repositories);

        var result = RepositoryHelper.GetValidatedRepositories(repositories,
            [new RepositoriesToValidate<string> { Id = "1", Repository = "one" }, new RepositoriesToValidate<string> { Id = "3", Repository = "three" }]);

        // Both come back in input order. Marking 1 as shown changes the prioritized list, so its
        // hash no longer matches one computed earlier.
        Assert.Equal(["one", "three"], result.Repositories);
        Assert.NotEqual(before, ObjectHashHelper.ComputeObjectHash(result.PrioritizedRepositories));
        // Fed the updated list, the already shown prioritized repository is left out, so it is
        // never listed twice.
        Assert.Empty(RepositoryHelper.GetValidatedRepositories(result.PrioritizedRepositories,
            [new RepositoriesToValidate<string> { Id = "1", Repository = "one" }]).Repositories);
    }
}

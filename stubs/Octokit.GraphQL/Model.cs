// Replacement of Octokit.GraphQL (GitHub's GraphQL client), which no package registry serves here. It
// covers only the part of GitHub's schema a repository listing of the viewer reads: the root query,
// User.repositories with the arguments src/ passes, the connection with its page info and nodes, and the
// repository fields (name, ids, privacy, owner, default branch, licence, dates). Scalar properties
// are only ever named inside query expressions; they are never read at run time.
#nullable disable
using System.Linq.Expressions;
using Octokit.GraphQL.Core;
using Octokit.GraphQL.Model;

namespace Octokit.GraphQL
{
    /// <summary>The root of a GraphQL query.</summary>
    public class Query : QueryableValue<Query>
    {
        public Query()
            : base(null)
        {
        }

        /// <summary>The currently authenticated user.</summary>
        public User Viewer => new(Expression.Property(Expression, nameof(Viewer)));
    }
}

namespace Octokit.GraphQL.Model
{
    public class User : QueryableValue<User>
    {
        internal User(Expression expression)
            : base(expression)
        {
        }

        /// <summary>A list of repositories that the user owns or has access to.</summary>
        public RepositoryConnection Repositories(
            Arg<int>? first = null,
            Arg<string>? after = null,
            Arg<IEnumerable<RepositoryAffiliation?>>? affiliations = null,
            Arg<IEnumerable<RepositoryAffiliation?>>? ownerAffiliations = null) =>
            new(CallField(nameof(Repositories), first, after, affiliations, ownerAffiliations));
    }

    public class RepositoryConnection : QueryableValue<RepositoryConnection>
    {
        internal RepositoryConnection(Expression expression)
            : base(expression)
        {
        }

        public IQueryableList<Repository> Nodes => new QueryableList<Repository>(Expression.Property(Expression, nameof(Nodes)));

        public PageInfo PageInfo => new(Expression.Property(Expression, nameof(PageInfo)));

        public int TotalCount { get; }
    }

    public class PageInfo : QueryableValue<PageInfo>
    {
        internal PageInfo(Expression expression)
            : base(expression)
        {
        }

        public string EndCursor { get; }

        public bool HasNextPage { get; }
    }

    public class Repository : QueryableValue<Repository>
    {
        internal Repository(Expression expression)
            : base(expression)
        {
        }

        public DateTimeOffset CreatedAt { get; }

        public int? DatabaseId { get; }

        public Ref DefaultBranchRef => new(Expression.Property(Expression, nameof(DefaultBranchRef)));

        public bool IsInOrganization { get; }

        public bool IsPrivate { get; }

        public License LicenseInfo => new(Expression.Property(Expression, nameof(LicenseInfo)));

        public string Name { get; }

        public string NameWithOwner { get; }

        public IRepositoryOwner Owner => new StubIRepositoryOwner(Expression.Property(Expression, nameof(Owner)));

        public DateTimeOffset? PushedAt { get; }

        public DateTimeOffset UpdatedAt { get; }
    }

    public class Ref : QueryableValue<Ref>
    {
        internal Ref(Expression expression)
            : base(expression)
        {
        }

        public string Name { get; }
    }

    public class License : QueryableValue<License>
    {
        internal License(Expression expression)
            : base(expression)
        {
        }

        public string Name { get; }
    }

    /// <summary>A user or organization that owns repositories.</summary>
    public interface IRepositoryOwner : IQueryableValue<IRepositoryOwner>
    {
        string Login { get; }
    }

    internal sealed class StubIRepositoryOwner : QueryableValue<StubIRepositoryOwner>, IRepositoryOwner
    {
        internal StubIRepositoryOwner(Expression expression)
            : base(expression)
        {
        }

        public string Login { get; }
    }

    public enum RepositoryAffiliation
    {
        Owner,
        Collaborator,
        OrganizationMember,
    }
}

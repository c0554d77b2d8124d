// Replacement of Octokit.GraphQL (GitHub's GraphQL client), which no package registry serves here. It
// covers only the members src/ calls and the query-builder surface a repository listing needs:
// queryable values and lists that record the expression they were reached by, arguments, and the
// compiled query that sends its text and maps the JSON answer back.
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;

namespace Octokit.GraphQL.Core
{
    /// <summary>A field argument; null (the argument left out) is not sent.</summary>
    public interface IArg
    {
        object? Value { get; }
    }

    public readonly struct Arg<T> : IArg
    {
        public Arg(T value)
        {
            Value = value;
        }

        public T Value { get; }

        object? IArg.Value => Value;

        public static implicit operator Arg<T>(T value) => new(value);
    }

    public interface IQueryableValue
    {
        Expression Expression { get; }
    }

    public interface IQueryableValue<out T> : IQueryableValue
    {
    }

    public interface IQueryableList
    {
        Expression Expression { get; }
    }

    public interface IQueryableList<out T> : IQueryableList
    {
    }

    /// <summary>
    /// An object of the GraphQL schema, or a projection of one. The root query has no parent, so its
    /// expression is the constant of itself; every other value records the member path it was reached by.
    /// </summary>
    public class QueryableValue<T> : IQueryableValue<T>
    {
        public QueryableValue(Expression? expression)
        {
            Expression = expression ?? Expression.Constant(this);
        }

        public Expression Expression { get; }

        /// <summary>The expression of a call to one of this type's field methods, with its arguments as constants.</summary>
        protected Expression CallField(string methodName, params object?[] arguments)
        {
            var method = GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance)
                         ?? throw new MissingMethodException(GetType().Name, methodName);
            var parameters = method.GetParameters();
            return Expression.Call(
                Expression,
                method,
                arguments.Select((argument, i) => Expression.Constant(argument, parameters[i].ParameterType)));
        }
    }

    public class QueryableList<T> : IQueryableList<T>
    {
        public QueryableList(Expression expression)
        {
            Expression = expression;
        }

        public Expression Expression { get; }
    }
}

namespace Octokit.GraphQL
{
    public interface ICompiledQuery<TResult>
    {
        /// <summary>Sends the query over the connection and maps the answer's data to the result.</summary>
        Task<TResult> Execute(IConnection connection, CancellationToken cancellationToken);
    }

    /// <summary>The GraphQL text of a query and the mapping of its "data" object to the result.</summary>
    public sealed class CompiledQuery<TResult> : ICompiledQuery<TResult>
    {
        private readonly string _queryText;
        private readonly Func<JsonElement, TResult> _map;

        internal CompiledQuery(string queryText, Func<JsonElement, TResult> map)
        {
            _queryText = queryText;
            _map = map;
        }

        public async Task<TResult> Execute(IConnection connection, CancellationToken cancellationToken)
        {
            var payload = JsonSerializer.Serialize(new { query = _queryText });
            var answer = await connection.Run(payload, cancellationToken).ConfigureAwait(false);

            using var document = JsonDocument.Parse(answer);
            var root = document.RootElement;
            if (root.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Array && errors.GetArrayLength() > 0)
            {
                throw new InvalidOperationException(string.Join(
                    Environment.NewLine,
                    errors.EnumerateArray().Select(e => e.TryGetProperty("message", out var m) ? m.GetString() : e.GetRawText())));
            }

            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("The GraphQL answer has no data.");

            return _map(data);
        }
    }
}

// Replacement of Octokit.GraphQL (GitHub's GraphQL client), which no package registry serves here. It
// covers only the members src/ calls and the LINQ-style builder a repository listing needs: Select on a
// value or a list, ToList and Compile. Compile walks the recorded expression once:
// each member of a schema type becomes a field of the selection set (camelCase name, arguments from the
// field method's parameters) and is replaced by a read of that field from the JSON answer, so the same
// walk yields the query text and the mapping of the answer to the result.
using System.Collections;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Octokit.GraphQL.Core;
using Octokit.GraphQL.Core.Builders;

namespace Octokit.GraphQL
{
    public static class QueryableValueExtensions
    {
        public static IQueryableValue<TResult> Select<TValue, TResult>(
            this IQueryableValue<TValue> source,
            Expression<Func<TValue, TResult>> selector)
            where TValue : IQueryableValue
        {
            return new QueryableValue<TResult>(Expression.Call(
                ((Func<IQueryableValue<TValue>, Expression<Func<TValue, TResult>>, IQueryableValue<TResult>>)Select).Method,
                source.Expression,
                Expression.Quote(selector)));
        }

        public static ICompiledQuery<T> Compile<T>(this IQueryableValue<T> expression) =>
            QueryBuilder.Build<T>(expression.Expression);
    }

    public static class QueryableListExtensions
    {
        public static IQueryableList<TResult> Select<TValue, TResult>(
            this IQueryableList<TValue> source,
            Expression<Func<TValue, TResult>> selector)
            where TValue : IQueryableValue
        {
            return new QueryableList<TResult>(Expression.Call(
                ((Func<IQueryableList<TValue>, Expression<Func<TValue, TResult>>, IQueryableList<TResult>>)Select).Method,
                source.Expression,
                Expression.Quote(selector)));
        }

        /// <summary>Only inside a query expression: the selected items as a list.</summary>
        public static List<TValue> ToList<TValue>(this IQueryableList<TValue> source) =>
            throw new NotSupportedException("ToList() is only valid inside a query expression.");
    }
}

namespace Octokit.GraphQL.Core.Builders
{
    internal static class QueryBuilder
    {
        public static ICompiledQuery<T> Build<T>(Expression expression)
        {
            var data = Expression.Parameter(typeof(JsonElement), "data");
            var root = new SelectionField("query", null);
            var body = ((ProjectionExpression)new Translator(data, root).Visit(expression)).Value;
            var map = Expression.Lambda<Func<JsonElement, T>>(ConvertTo(body, typeof(T)), data).Compile();
            var text = new StringBuilder();
            root.Write(text);
            return new CompiledQuery<T>(text.ToString(), map);
        }

        internal static Expression ConvertTo(Expression expression, Type type) =>
            expression.Type == type ? expression : Expression.Convert(expression, type);
    }

    /// <summary>A field of the selection set; a field reached twice is selected once.</summary>
    internal sealed class SelectionField(string name, string? arguments)
    {
        private readonly List<SelectionField> _children = [];

        public string Name { get; } = name;

        public string? Arguments { get; } = arguments;

        public SelectionField Select(string name, string? arguments)
        {
            var field = _children.FirstOrDefault(c => c.Name == name && c.Arguments == arguments);
            if (field != null)
                return field;

            field = new SelectionField(name, arguments);
            _children.Add(field);
            return field;
        }

        public void Write(StringBuilder text)
        {
            text.Append(Name);
            if (Arguments != null)
                text.Append('(').Append(Arguments).Append(')');
            if (_children.Count == 0)
                return;

            text.Append('{');
            for (var i = 0; i < _children.Count; i++)
            {
                if (i > 0)
                    text.Append(' ');
                _children[i].Write(text);
            }

            text.Append('}');
        }
    }

    /// <summary>A schema object or list during translation: its JSON and its field in the selection set.</summary>
    internal sealed class QueryableExpression(Type type, Expression json, SelectionField field, bool isList) : Expression
    {
        public override ExpressionType NodeType => ExpressionType.Extension;

        public override Type Type => type;

        public Expression Json { get; } = json;

        public SelectionField Selection { get; } = field;

        public bool IsList { get; } = isList;

        protected override Expression VisitChildren(ExpressionVisitor visitor) => this;
    }

    /// <summary>The result of a Select: Value reads the projected value (or sequence) from the JSON.</summary>
    internal sealed class ProjectionExpression(Type type, Expression value) : Expression
    {
        public override ExpressionType NodeType => ExpressionType.Extension;

        public override Type Type => type;

        public Expression Value { get; } = value;

        protected override Expression VisitChildren(ExpressionVisitor visitor) => this;
    }

    internal sealed class Translator(ParameterExpression data, SelectionField root) : ExpressionVisitor
    {
        private readonly Dictionary<ParameterExpression, QueryableExpression> _scope = [];

        protected override Expression VisitConstant(ConstantExpression node) =>
            node.Value is Query ? new QueryableExpression(node.Type, data, root, false) : node;

        protected override Expression VisitParameter(ParameterExpression node) =>
            _scope.TryGetValue(node, out var value) ? value : node;

        protected override Expression VisitMember(MemberExpression node)
        {
            var inner = Visit(node.Expression);
            return inner is QueryableExpression parent
                ? SelectField(parent, node.Member.Name, null, node.Type)
                : node.Update(inner);
        }

        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            var method = node.Method;
            if (method.DeclaringType == typeof(QueryableValueExtensions) || method.DeclaringType == typeof(QueryableListExtensions))
            {
                switch (method.Name)
                {
                    case nameof(QueryableValueExtensions.Select):
                        return TranslateSelect(node);
                    case nameof(QueryableListExtensions.ToList):
                        var items = ((ProjectionExpression)Visit(node.Arguments[0])).Value;
                        return Expression.Call(
                            typeof(Enumerable).GetMethod(nameof(Enumerable.ToList))!.MakeGenericMethod(method.ReturnType.GetGenericArguments()[0]),
                            items);
                }
            }

            if (node.Object != null)
            {
                var inner = Visit(node.Object);
                if (inner is QueryableExpression parent)
                    return SelectField(parent, method.Name, FormatArguments(method, node.Arguments), node.Type);
                return node.Update(inner, Visit(node.Arguments));
            }

            return base.VisitMethodCall(node);
        }

        private Expression TranslateSelect(MethodCallExpression node)
        {
            var source = (QueryableExpression)Visit(node.Arguments[0]);
            var selector = (LambdaExpression)StripQuotes(node.Arguments[1]);

            var item = Expression.Parameter(typeof(JsonElement), selector.Parameters[0].Name);
            _scope[selector.Parameters[0]] = new QueryableExpression(selector.Parameters[0].Type, item, source.Selection, false);
            var body = Visit(selector.Body);
            if (body is ProjectionExpression projection)
                body = projection.Value;

            var resultType = selector.ReturnType;
            var map = Expression.Lambda(
                typeof(Func<,>).MakeGenericType(typeof(JsonElement), resultType),
                QueryBuilder.ConvertTo(body, resultType),
                item);
            var read = source.IsList ? nameof(JsonReader.SelectList) : nameof(JsonReader.SelectValue);
            var value = Expression.Call(typeof(JsonReader).GetMethod(read)!.MakeGenericMethod(resultType), source.Json, map);
            return new ProjectionExpression(node.Type, value);
        }

        private static Expression SelectField(QueryableExpression parent, string memberName, string? arguments, Type type)
        {
            var field = parent.Selection.Select(char.ToLowerInvariant(memberName[0]) + memberName[1..], arguments);
            var json = Expression.Call(typeof(JsonReader).GetMethod(nameof(JsonReader.Child))!, parent.Json, Expression.Constant(field.Name));

            if (typeof(IQueryableValue).IsAssignableFrom(type))
                return new QueryableExpression(type, json, field, false);
            if (typeof(IQueryableList).IsAssignableFrom(type))
                return new QueryableExpression(type, json, field, true);
            return Expression.Call(typeof(JsonReader).GetMethod(nameof(JsonReader.Value))!.MakeGenericMethod(type), json);
        }

        /// <summary>"name: value" for each argument given (CallField passes them as constants).</summary>
        private static string? FormatArguments(MethodInfo method, IReadOnlyList<Expression> arguments)
        {
            var parameters = method.GetParameters();
            var formatted = new List<string>();
            for (var i = 0; i < arguments.Count; i++)
            {
                // Each argument must be a constant expression in this stub, so a non-constant
                // argument throws InvalidCastException here. Octokit.GraphQL, by contrast, accepts
                // Var arguments and sends them as query variables. Arguments whose value is not an
                // IArg, such as null, are left out of the field.
                if (((ConstantExpression)arguments[i]).Value is IArg arg)
                    formatted.Add($"{parameters[i].Name}:{FormatValue(arg.Value)}");
            }

            return formatted.Count == 0 ? null : string.Join(",", formatted);
        }

        /// <summary>The argument values src/ passes: a number, a string and a list of enum members.</summary>
        private static string FormatValue(object? value) => value switch
        {
            string text => JsonSerializer.Serialize(text),
            Enum member => EnumValue(member.ToString()),
            int number => number.ToString(CultureInfo.InvariantCulture),
            IEnumerable items => "[" + string.Join(",", items.Cast<object?>().Select(FormatValue)) + "]",
            _ => throw new NotSupportedException($"No GraphQL form for argument value {value}."),
        };

        /// <summary>OrganizationMember -> ORGANIZATION_MEMBER.</summary>
        private static string EnumValue(string name)
        {
            var text = new StringBuilder();
            for (var i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]))
                    text.Append('_');
                text.Append(char.ToUpperInvariant(name[i]));
            }

            return text.ToString();
        }

        private static Expression StripQuotes(Expression expression) =>
            expression is UnaryExpression { NodeType: ExpressionType.Quote } quote ? quote.Operand : expression;
    }

    /// <summary>Reads of the JSON answer that the compiled mapping calls.</summary>
    internal static class JsonReader
    {
        /// <summary>The named member of an object; undefined when the parent is null or missing.</summary>
        public static JsonElement Child(JsonElement parent, string name) =>
            parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out var child) ? child : default;

        public static T Value<T>(JsonElement element)
        {
            if (element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                return default!;

            return element.Deserialize<T>()!;
        }

        public static T SelectValue<T>(JsonElement element, Func<JsonElement, T> map) =>
            element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? default! : map(element);

        public static IEnumerable<T> SelectList<T>(JsonElement element, Func<JsonElement, T> map) =>
            element.ValueKind == JsonValueKind.Array ? element.EnumerateArray().Select(map).ToList() : [];
    }
}

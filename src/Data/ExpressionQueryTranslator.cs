using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Data;

/// <summary>
/// Turns a typed <c>Expression&lt;Func&lt;TEntity, bool&gt;&gt;</c>
/// predicate into the flat filter term array the Rust records endpoint
/// evaluates server-side. Terms are AND-combined downstream, so only a
/// conjunction (<c>&amp;&amp;</c>) of comparisons is translatable — a
/// disjunction is rejected with a message that explains the semantics
/// instead of silently widening the match.
/// </summary>
internal static class ExpressionQueryTranslator
{
    /// <summary>
    /// Every accepted leaf adds exactly one term and anything else throws, so a successful
    /// translation never returns an empty list. Terms keep the left-to-right order of the
    /// &amp;&amp; chain.
    /// </summary>
    public static IReadOnlyList<RecordFilterTerm> Translate<T>(
        Expression<Func<T, bool>> predicate)
    {
        var terms = new List<RecordFilterTerm>();
        Visit(predicate.Body, terms);
        return terms;
    }

    /// <summary>
    /// Resolves an order selector (<c>p => p.Score</c>) to its wire
    /// field path. Only direct member chains rooted at the entity
    /// parameter are orderable server-side.
    /// </summary>
    public static string FieldOf<T>(Expression<Func<T, object>> selector)
    {
        // Boxing a value-type property to object wraps it in Convert, so p => p.Score with an int
        // Score arrives as Convert(p.Score) and must be unwrapped first.
        var body = Unwrap(selector.Body);
        if (body is MemberExpression member && StartsFromParameter(member))
        {
            return ResolveMemberPath(member);
        }

        throw new NotSupportedException(
            $"Sort selector must be a property access on the entity (e.g. p => p.Score); " +
            $"got '{selector.Body}'.");
    }

    private static void Visit(Expression expression, List<RecordFilterTerm> terms)
    {
        switch (expression)
        {
            // Recursing into both sides flattens nesting, so a && (b && c) and (a && b) && c both
            // give the same three terms.
            case BinaryExpression { NodeType: ExpressionType.AndAlso } andAlso:
                Visit(andAlso.Left, terms);
                Visit(andAlso.Right, terms);
                return;

            case BinaryExpression { NodeType: ExpressionType.OrElse }:
                throw new NotSupportedException(
                    "Logical OR (||) cannot be expressed in a records filter: the server " +
                    "AND-combines all filter terms. Run two queries and merge, or " +
                    "restructure the predicate.");

            // Any other binary node is treated as a comparison. An operator with no wire verb,
            // such as p.A + 1, is rejected in Build.
            case BinaryExpression binary:
                terms.Add(TranslateComparison(binary));
                return;

            case MethodCallExpression call:
                terms.Add(TranslateCall(call));
                return;

            case UnaryExpression { NodeType: ExpressionType.Not } not:
                terms.Add(TranslateNot(not));
                return;

            // A bare boolean property is read as a test for true: p => p.IsActive gives (path,
            // "eq", true).
            case MemberExpression member when member.Type == typeof(bool) && StartsFromParameter(member):
                terms.Add(new RecordFilterTerm(ResolveMemberPath(member), "eq", true));
                return;

            default:
                throw new NotSupportedException(
                    $"Expression '{expression}' is not supported in a records filter. " +
                    "Supported: ==, !=, >, >=, <, <=, " +
                    "&&, string.Contains/StartsWith/EndsWith, collection.Contains, and boolean properties.");
        }
    }

    private static RecordFilterTerm TranslateNot(UnaryExpression not)
    {
        var operand = Unwrap(not.Operand);
        if (operand is MemberExpression member && member.Type == typeof(bool) && StartsFromParameter(member))
        {
            return new RecordFilterTerm(ResolveMemberPath(member), "eq", false);
        }

        if (operand is MethodCallExpression call)
        {
            // Only "in" has a negated verb. A negated string match returns contains, starts_with
            // or ends_with, which lands in the throwing arm.
            var inverted = TranslateCall(call);
            return inverted.Op switch
            {
                "in" => inverted with { Op = "nin" },
                _ =>
                    throw new NotSupportedException(
                        $"NOT (!) is only supported on boolean properties and " +
                        $"collection.Contains; got '{call}'.")
            };
        }

        throw new NotSupportedException(
            "NOT (!) is only supported on boolean properties (p => !p.IsActive) and collection.Contains.");
    }

    private static RecordFilterTerm TranslateCall(MethodCallExpression call)
    {
        // string.Contains / StartsWith / EndsWith → contains / starts_with / ends_with.
        if (call.Object is not null && call.Object.Type == typeof(string) &&
            call.Arguments.Count >= 1 && StartsFromParameterExpr(call.Object))
        {
            // StartsFromParameterExpr already proved that the unwrapped receiver is a
            // MemberExpression, so this cast cannot fail.
            var field = ResolveMemberPath((MemberExpression)Unwrap(call.Object));
            var value = EvaluateValue(call.Arguments[0]);
            // The wire matches case-sensitively, so an ignore-case argument is refused, not dropped.
            if (call.Arguments.Skip(1).Select(EvaluateValue).Any(a => a is true or StringComparison.CurrentCultureIgnoreCase
                    or StringComparison.InvariantCultureIgnoreCase or StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException($"A case-insensitive '{call.Method.Name}' is not supported in filters.");
            return call.Method.Name switch
            {
                "Contains" => new RecordFilterTerm(field, "contains", value),
                "StartsWith" => new RecordFilterTerm(field, "starts_with", value),
                "EndsWith" => new RecordFilterTerm(field, "ends_with", value),
                _ => throw new NotSupportedException(
                    $"String method '{call.Method.Name}' is not supported in filters."),
            };
        }

        // Collection.Contains(entity.Property) and List<T>.Contains(entity.Property)
        // both read `property in collection`. The collection is either the
        // instance receiver of the call or, for a static call such as
        // Enumerable.Contains, the first argument.
        if (call.Method.Name == "Contains")
        {
            Expression collectionExpression;
            Expression memberArgument;
            if (call.Object is not null)
            {
                collectionExpression = call.Object;
                memberArgument = call.Arguments[0];
            }
            else
            {
                collectionExpression = call.Arguments[0];
                memberArgument = call.Arguments[1];
            }

            // If the argument is not rooted at the entity, as in list.Contains(localVar), this
            // falls through to the unsupported-method error.
            if (Unwrap(memberArgument) is MemberExpression { } maybeEntityMember &&
                StartsFromParameter(maybeEntityMember))
            {
                // The collection is read once, at translation time. Later changes to a captured
                // list do not affect this term.
                var collectionValue = EvaluateValue(collectionExpression);
                return new RecordFilterTerm(
                    ResolveMemberPath(maybeEntityMember),
                    "in",
                    ToValueList(collectionValue));
            }
        }

        throw new NotSupportedException(
            $"Method call '{call.Method.Name}' is not supported in filters. Supported methods: " +
            "string.Contains/StartsWith/EndsWith on an entity property, and " +
            "collection.Contains(entityProperty).");
    }

    private static RecordFilterTerm TranslateComparison(BinaryExpression binary)
    {
        // entity.Prop <op> value, or value <op> entity.Prop (operand swapped).
        if (TryMemberAndValue(binary.Left, binary.Right, out var field, out var value))
        {
            return Build(field, value, binary.NodeType, reversed: false);
        }

        if (TryMemberAndValue(binary.Right, binary.Left, out field, out value))
        {
            // The operands are swapped, so 5 < p.Score is read as p.Score > 5, and Build flips lt
            // to gt.
            return Build(field, value, binary.NodeType, reversed: true);
        }

        throw new NotSupportedException(
            "A filter comparison needs an entity property on one side and a value on the other. " +
            $"Got: '{binary}'.");
    }

    private static RecordFilterTerm Build(string field, object? value, ExpressionType op, bool reversed)
    {
        // null comparisons are dedicated operators, never `eq NULL`.
        if (value is null)
        {
            // A captured variable that is null at translation time lands here too: p.Name == name
            // with name null gives is_null.
            return op switch
            {
                ExpressionType.Equal => new RecordFilterTerm(field, "is_null", null),
                ExpressionType.NotEqual => new RecordFilterTerm(field, "is_not_null", null),
                _ => throw new NotSupportedException(
                    "Only == null and != null are supported for null comparisons."),
            };
        }

        // Equal and NotEqual are symmetric, so only the ordering operators depend on reversed.
        var verb = op switch
        {
            ExpressionType.Equal => "eq",
            ExpressionType.NotEqual => "neq",
            ExpressionType.GreaterThan => reversed ? "lt" : "gt",
            ExpressionType.GreaterThanOrEqual => reversed ? "lte" : "gte",
            ExpressionType.LessThan => reversed ? "gt" : "lt",
            ExpressionType.LessThanOrEqual => reversed ? "gte" : "lte",
            _ => throw new NotSupportedException($"Operator '{op}' is not supported in filters."),
        };

        return new RecordFilterTerm(field, verb, value);
    }

    /// <summary>
    /// True when <paramref name="memberSide"/> is an entity property
    /// expression and <paramref name="valueSide"/> is evaluable to a
    /// plain value (constant, captured closure member, or other
    /// value-typed expression). Writes the dotted wire path and value
    /// on success.
    /// </summary>
    private static bool TryMemberAndValue(
        Expression memberSide,
        Expression valueSide,
        out string field,
        out object? value)
    {
        // Both outs are assigned before the early return to satisfy definite assignment. Callers
        // ignore them when the result is false.
        field = string.Empty;
        value = null;

        if (Unwrap(memberSide) is not MemberExpression member || !StartsFromParameter(member))
        {
            return false;
        }

        field = ResolveMemberPath(member);
        value = EvaluateValue(valueSide);
        return true;
    }

    private static Expression Unwrap(Expression e) =>
        e is UnaryExpression { NodeType: ExpressionType.Convert } cast ? Unwrap(cast.Operand) : e;

    private static bool StartsFromParameterExpr(Expression e) =>
        Unwrap(e) is MemberExpression m && StartsFromParameter(m);

    private static bool StartsFromParameter(MemberExpression member)
    {
        // This walks the receiver chain, for example p.Stats.Level to p.Stats to p. A captured
        // local is a member of a closure constant, so its chain ends in a ConstantExpression and
        // it is treated as a value.
        Expression? current = member;
        while (current is MemberExpression m)
        {
            current = m.Expression;
        }

        return current is ParameterExpression;
    }

    private static string ResolveMemberPath(MemberExpression member)
    {
        // Segments are collected leaf-first and then reversed: p.Stats.Level collects [Level,
        // Stats] and becomes "Stats.Level". The loop stops at the parameter, which is not a
        // MemberExpression.
        var segments = new List<string>();
        MemberExpression? current = member;
        while (current is not null)
        {
            segments.Add(WireName(current.Member));
            current = current.Expression as MemberExpression;
        }

        segments.Reverse();
        return string.Join('.', segments);
    }

    /// <summary>
    /// The wire name for a member: its <c>[JsonPropertyName]</c> if
    /// declared, otherwise the CLR member name.
    /// </summary>
    private static string WireName(MemberInfo member) =>
        member.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? member.Name;

    private static object? EvaluateValue(Expression expression)
    {
        expression = UnwrapSpanConversion(expression);
        // Constants are returned directly. Anything else is compiled into a delegate and invoked
        // once per evaluation, which costs a compilation each time.
        if (Unwrap(expression) is ConstantExpression constant)
        {
            return constant.Value;
        }

        // Converting to object boxes value types, so a single Func<object?> shape serves every
        // value type. A value that reads the entity parameter cannot be compiled alone.
        Func<object?> evaluate;
        try
        {
            evaluate = Expression.Lambda<Func<object?>>(Expression.Convert(expression, typeof(object))).Compile();
        }
        catch (InvalidOperationException)
        {
            throw new NotSupportedException($"A filter value must not depend on the entity; got '{expression}'.");
        }
        return evaluate();
    }

    /// <summary>
    /// Peels span-typed conversions (implicit conversions and
    /// <c>AsSpan()</c>-style calls) down to their underlying
    /// expression, so the value can be evaluated without boxing a
    /// ref struct.
    /// </summary>
    private static Expression UnwrapSpanConversion(Expression e)
    {
        // A ref struct such as a span cannot be converted to object. The peeling stops as soon as
        // the type is no longer by-ref-like, for example at the array underneath.
        if (!e.Type.IsByRefLike)
        {
            return e;
        }

        return e switch
        {
            MethodCallExpression { Object: null, Arguments.Count: 1 } call
                => UnwrapSpanConversion(call.Arguments[0]),
            MethodCallExpression { Object: not null } call
                => UnwrapSpanConversion(call.Object),
            UnaryExpression unary => UnwrapSpanConversion(unary.Operand),
            _ => throw new NotSupportedException(
                $"Cannot evaluate span-typed expression '{e}' in a filter; use an array or List<T> variable."),
        };
    }

    private static List<object?> ToValueList(object? values)
    {
        // A string is an IEnumerable of char. Rejecting it stops "abc".Contains(p.Name) from
        // becoming an "in" over single characters.
        if (values is not IEnumerable enumerable || values is string)
        {
            throw new NotSupportedException("collection.Contains requires an enumerable of values.");
        }

        // An empty collection gives an empty "in" list rather than an error.
        return enumerable.Cast<object?>().ToList();
    }
}

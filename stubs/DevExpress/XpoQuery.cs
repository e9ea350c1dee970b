// Stand-in for DevExpress XPO LINQ (DevExpress.Xpo.XPQuery): an in-memory query provider with database (SQL) null semantics.
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;

namespace DevExpress.Xpo
{
    internal interface IXpoQuery
    {
        Expression Expression { get; }
        bool IsRoot { get; }
        Expression Data();
    }

    internal sealed class XpoQuery<T> : IOrderedQueryable<T>, IXpoQuery
    {
        readonly XpoQueryProvider provider;

        public XpoQuery(XpoQueryProvider provider)
        {
            this.provider = provider;
            Expression = Expression.Constant(this, typeof(IQueryable<T>));
        }

        public XpoQuery(XpoQueryProvider provider, Expression expression)
        {
            this.provider = provider;
            Expression = expression;
        }

        public Expression Expression { get; }
        public Type ElementType => typeof(T);
        public IQueryProvider Provider => provider;
        public bool IsRoot => Expression is ConstantExpression c && ReferenceEquals(c.Value, this);
        public Expression Data() => Expression.Constant(new EnumerableQuery<T>(XpoStore.All<T>(false)), typeof(IQueryable<T>));

        public IEnumerator<T> GetEnumerator()
        {
            // Unlike XPQuery, which translates the expression to SQL for the database, this
            // rewrites the tree and runs it in memory with LINQ to Objects, attaching each result
            // to this provider's session.
            foreach (var item in XpoQueryProvider.Linq.CreateQuery<T>(XpoQueryProvider.Rewrite(Expression)))
            {
                provider.Bind(item);
                yield return item;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class XpoQueryProvider : IQueryProvider
    {
        internal static readonly IQueryProvider Linq = new EnumerableQuery<object>(Array.Empty<object>());
        readonly Session session;

        public XpoQueryProvider(Session session) => this.session = session;

        internal static Expression Rewrite(Expression e) => new XpoSqlVisitor().Visit(e);

        internal object Bind(object o)
        {
            if (o is XPBaseObject b) b.Session = session;
            return o;
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression) => new XpoQuery<TElement>(this, expression);

        public IQueryable CreateQuery(Expression expression)
        {
            var t = expression.Type;
            var q = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IQueryable<>) ? t
                : t.GetInterfaces().First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            var type = typeof(XpoQuery<>).MakeGenericType(q.GetGenericArguments()[0]);
            return (IQueryable)Activator.CreateInstance(type, this, expression);
        }

        public TResult Execute<TResult>(Expression expression)
        {
            var result = Linq.Execute<TResult>(Rewrite(expression));
            Bind(result);
            return result;
        }

        public object Execute(Expression expression) => Bind(Linq.Execute(Rewrite(expression)));
    }

    internal static class XpoSql
    {
        public static string Substring(string s, int start) =>
            s == null ? null : start >= s.Length ? "" : s.Substring(Math.Max(start, 0));

        public static string Substring(string s, int start, int length)
        {
            if (s == null) return null;
            start = Math.Max(start, 0);
            return start >= s.Length || length <= 0 ? "" : s.Substring(start, Math.Min(length, s.Length - start));
        }

        public static bool StartsWith(string s, string value) => s != null && value != null && s.StartsWith(value);
        public static bool Contains(string s, string value) => s != null && value != null && s.Contains(value);
    }

    internal sealed class XpoScan : ExpressionVisitor
    {
        readonly HashSet<ParameterExpression> bound = new();
        bool free, query;

        public static (bool Free, bool Query) Of(Expression e)
        {
            var scan = new XpoScan();
            scan.Visit(e);
            return (scan.free, scan.query);
        }

        protected override Expression VisitLambda<TDelegate>(Expression<TDelegate> node)
        {
            var added = node.Parameters.Where(bound.Add).ToList();
            Visit(node.Body);
            foreach (var p in added) bound.Remove(p);
            return node;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            if (!bound.Contains(node)) free = true;
            return node;
        }

        protected override Expression VisitConstant(ConstantExpression node)
        {
            if (node.Value is IXpoQuery) query = true;
            return node;
        }
    }

    internal sealed class XpoSqlVisitor : ExpressionVisitor
    {
        static bool Free(Expression e) => e != null && XpoScan.Of(e).Free;

        static Expression Guard(Expression obj, Expression access, Expression fallback) =>
            Expression.Condition(Expression.ReferenceEqual(obj, Expression.Constant(null, obj.Type)), fallback, access);

        static Expression ValueOrDefault(Expression nullable) =>
            Expression.Call(nullable, nullable.Type.GetMethod(nameof(Nullable<int>.GetValueOrDefault), Type.EmptyTypes));

        static object Evaluate(Expression e) => e is MemberExpression { Expression: ConstantExpression c } m
            ? m.Member is FieldInfo f ? f.GetValue(c.Value) : ((PropertyInfo)m.Member).GetValue(c.Value)
            : Expression.Lambda<Func<object>>(Expression.Convert(e, typeof(object))).Compile()();

        public override Expression Visit(Expression node)
        {
            if (node != null && node.NodeType != ExpressionType.Constant && typeof(IQueryable).IsAssignableFrom(node.Type))
            {
                var scan = XpoScan.Of(node);
                if (!scan.Free && !scan.Query && Evaluate(node) is IXpoQuery q)
                    return Visit(Expression.Constant(q, node.Type));
            }
            return base.Visit(node);
        }

        protected override Expression VisitConstant(ConstantExpression node)
        {
            if (node.Value is not IXpoQuery q) return node;
            var replaced = q.IsRoot ? q.Data() : Visit(q.Expression);
            return node.Type.IsAssignableFrom(replaced.Type) ? replaced : node;
        }

        protected override Expression VisitMember(MemberExpression node)
        {
            if (!Free(node.Expression)) return node;
            var inner = Visit(node.Expression);
            if (inner.Type.IsValueType)
                return Nullable.GetUnderlyingType(inner.Type) != null && node.Member.Name == "Value" ? ValueOrDefault(inner) : node.Update(inner);
            // Where SQL would give NULL for a member of a missing reference, this gives the member
            // type's default, so a value-typed member reads as 0 or false rather than null.
            return Guard(inner, node.Update(inner), Expression.Default(node.Type));
        }

        protected override Expression VisitUnary(UnaryExpression node)
        {
            if (node.NodeType is not (ExpressionType.Convert or ExpressionType.ConvertChecked) || node.Method != null || !Free(node.Operand))
                return base.VisitUnary(node);
            var operand = Visit(node.Operand);
            if (!node.Type.IsValueType)
                return operand.Type.IsValueType ? node.Update(operand) : Expression.TypeAs(operand, node.Type);
            if (Nullable.GetUnderlyingType(operand.Type) == node.Type) return ValueOrDefault(operand);
            if (!operand.Type.IsValueType) return Guard(operand, node.Update(operand), Expression.Default(node.Type));
            return node.Update(operand);
        }

        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            if (!Free(node)) return base.VisitMethodCall(node);
            var method = node.Method;
            var obj = Visit(node.Object);
            var args = node.Arguments.Select(a => Visit(a)).ToList();
            if (obj != null)
            {
                if (method.DeclaringType == typeof(string))
                {
                    var helper = typeof(XpoSql).GetMethod(method.Name, args.Select(a => a.Type).Prepend(typeof(string)).ToArray());
                    if (helper != null) return Expression.Call(helper, args.Prepend(obj));
                }
                var call = Expression.Call(obj, method, args);
                if (obj.Type.IsValueType || method.ReturnType == typeof(void)) return call;
                Expression fallback = method.Name == "IndexOf" && method.ReturnType == typeof(int) ? Expression.Constant(-1) : Expression.Default(method.ReturnType);
                return Guard(obj, call, fallback);
            }
            if (method.DeclaringType != typeof(Enumerable) || args.Count == 0 || args[0].Type.IsValueType || !Free(node.Arguments[0]))
                return Expression.Call(method, args);
            var p0 = method.GetParameters()[0].ParameterType;
            if (!p0.IsGenericType || p0.GetGenericTypeDefinition() != typeof(IEnumerable<>))
                return Expression.Call(method, args);
            var element = p0.GetGenericArguments()[0];
            args[0] = Expression.Coalesce(args[0].Type == p0 ? args[0] : Expression.Convert(args[0], p0),
                Expression.Constant(Array.CreateInstance(element, 0), p0));
            // Over an empty or null nested sequence, First, Last, Single and non-nullable Max, Min
            // and Average give the default value here instead of throwing as plain LINQ to Objects
            // would.
            if (method.Name is "First" or "Last" or "Single") method = OrDefault(method);
            var result = Expression.Call(method, args);
            if (method.Name is "Max" or "Min" or "Average" && method.ReturnType.IsValueType && Nullable.GetUnderlyingType(method.ReturnType) == null)
                return Expression.Condition(Expression.Call(typeof(Enumerable), nameof(Enumerable.Any), new[] { element }, args[0]), result, Expression.Default(method.ReturnType));
            return result;
        }

        static MethodInfo OrDefault(MethodInfo method)
        {
            static string Signature(MethodInfo m) => string.Join(",", m.GetParameters().Select(p => p.ParameterType.ToString()));
            var signature = Signature(method.GetGenericMethodDefinition());
            var alternative = typeof(Enumerable).GetMethods().FirstOrDefault(m =>
                m.Name == method.Name + "OrDefault" && m.IsGenericMethodDefinition && Signature(m) == signature);
            return alternative?.MakeGenericMethod(method.GetGenericArguments()) ?? method;
        }
    }
}

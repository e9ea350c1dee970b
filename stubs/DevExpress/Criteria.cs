// Stand-in for DevExpress criteria operators (DevExpress.Data.Filtering): in-memory evaluation and a small parser.
using System.Globalization;
using DevExpress.Xpo;

namespace DevExpress.Data.Filtering
{
    public enum BinaryOperatorType { Equal, NotEqual, Greater, Less, LessOrEqual, GreaterOrEqual }
    public enum GroupOperatorType { And, Or }
    public enum UnaryOperatorType { Not, IsNull }

    public abstract class CriteriaOperator
    {
        public abstract bool Fit(object obj);

        public CriteriaOperator Not() => new UnaryOperator(UnaryOperatorType.Not, this);

        public static CriteriaOperator operator &(CriteriaOperator a, CriteriaOperator b) => Combine(GroupOperatorType.And, a, b);
        public static CriteriaOperator operator |(CriteriaOperator a, CriteriaOperator b) => Combine(GroupOperatorType.Or, a, b);

        static CriteriaOperator Combine(GroupOperatorType type, CriteriaOperator a, CriteriaOperator b)
        {
            if (a is null) return b;
            if (b is null) return a;
            var operands = new List<CriteriaOperator>();
            foreach (var x in new[] { a, b })
                if (x is GroupOperator g && g.OperatorType == type) operands.AddRange(g.Operands);
                else operands.Add(x);
            return new GroupOperator(type, operands.ToArray());
        }

        public static CriteriaOperator Parse(string criteria, params object[] parameters) => new CriteriaParser(criteria, parameters).ParseAll();

        public override string ToString() => GetType().Name;

        internal static object GetValue(object obj, string path)
        {
            foreach (var raw in path.Split('.'))
            {
                if (obj == null) return null;
                var segment = raw.Trim();
                if (segment.StartsWith('<'))
                {
                    int end = segment.IndexOf('>');
                    if (end < 0 || !IsOfType(obj, segment.Substring(1, end - 1))) return null;
                    segment = segment.Substring(end + 1);
                }
                if (segment.Length == 0) continue;
                if (XpoMembers.Find(obj.GetType(), segment) == null) return null;
                obj = XpoMembers.Get(obj, segment);
            }
            return obj;
        }

        internal static bool IsOfType(object obj, string typeName)
        {
            for (var t = obj.GetType(); t != null; t = t.BaseType)
                if (t.Name == typeName || t.FullName == typeName) return true;
            return obj.GetType().GetInterfaces().Any(i => i.Name == typeName || i.FullName == typeName);
        }

        static bool IsNumeric(object v) => Type.GetTypeCode(v.GetType()) is >= TypeCode.SByte and <= TypeCode.Decimal;

        static int? CompareValues(object a, object b)
        {
            if (IsNumeric(a) && IsNumeric(b))
                return a is double or float || b is double or float
                    ? Convert.ToDouble(a).CompareTo(Convert.ToDouble(b))
                    : Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
            if (a is string sa && b is string sb) return string.CompareOrdinal(sa, sb);
            return null;
        }

        internal static bool Compare(object a, object b, BinaryOperatorType type)
        {
            if (type is BinaryOperatorType.Equal or BinaryOperatorType.NotEqual)
            {
                bool equal = a == null || b == null ? a == null && b == null
                    : CompareValues(a, b) is int c ? c == 0 : ReferenceEquals(a, b) || a.Equals(b);
                return equal == (type == BinaryOperatorType.Equal);
            }
            if (a == null || b == null) return false;
            int? result = CompareValues(a, b);
            if (result == null && a is IComparable comparable && a.GetType() == b.GetType()) result = comparable.CompareTo(b);
            return result switch
            {
                null => false,
                int r => type switch
                {
                    BinaryOperatorType.Greater => r > 0,
                    BinaryOperatorType.Less => r < 0,
                    BinaryOperatorType.LessOrEqual => r <= 0,
                    _ => r >= 0
                }
            };
        }

        internal static string Format(object value) => value switch
        {
            null => "null",
            string s => "'" + s.Replace("'", "''") + "'",
            DateTime d => "#" + d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "#",
            Type t => "'" + t.FullName + "'",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
    }

    public class OperandProperty : CriteriaOperator
    {
        public string PropertyName;
        public OperandProperty(string propertyName) => PropertyName = propertyName;
        public override bool Fit(object obj) => GetValue(obj, PropertyName) is true;
        public override string ToString() => "[" + PropertyName + "]";
    }

    public class BinaryOperator : CriteriaOperator
    {
        public string PropertyName;
        public object Value;
        public BinaryOperatorType OperatorType;

        public BinaryOperator(string propertyName, object value, BinaryOperatorType type = BinaryOperatorType.Equal)
        {
            PropertyName = propertyName;
            Value = value;
            OperatorType = type;
        }

        public override bool Fit(object obj) => Compare(GetValue(obj, PropertyName), Value, OperatorType);

        public override string ToString()
        {
            var symbol = OperatorType switch
            {
                BinaryOperatorType.Equal => "=",
                BinaryOperatorType.NotEqual => "<>",
                BinaryOperatorType.Greater => ">",
                BinaryOperatorType.Less => "<",
                BinaryOperatorType.LessOrEqual => "<=",
                _ => ">="
            };
            return $"[{PropertyName}] {symbol} {Format(Value)}";
        }
    }

    public class NullOperator : CriteriaOperator
    {
        public string PropertyName;
        public NullOperator(string propertyName) => PropertyName = propertyName;
        public override bool Fit(object obj) => GetValue(obj, PropertyName) == null;
        public override string ToString() => $"[{PropertyName}] Is Null";
    }

    public class GroupOperator : CriteriaOperator
    {
        public GroupOperatorType OperatorType;
        public List<CriteriaOperator> Operands;

        public GroupOperator(GroupOperatorType type, params CriteriaOperator[] operands)
        {
            OperatorType = type;
            Operands = (operands ?? Array.Empty<CriteriaOperator>()).Where(o => o is not null).ToList();
        }

        public override bool Fit(object obj) =>
            OperatorType == GroupOperatorType.And ? Operands.All(o => o.Fit(obj)) : Operands.Any(o => o.Fit(obj));

        public override string ToString() => string.Join(OperatorType == GroupOperatorType.And ? " And " : " Or ",
            Operands.Select(o => o is GroupOperator ? "(" + o + ")" : o.ToString()));
    }

    public class UnaryOperator : CriteriaOperator
    {
        public UnaryOperatorType OperatorType;
        public CriteriaOperator Operand;

        public UnaryOperator(UnaryOperatorType type, CriteriaOperator operand)
        {
            OperatorType = type;
            Operand = operand;
        }

        public override bool Fit(object obj) => OperatorType == UnaryOperatorType.Not
            ? Operand is null || !Operand.Fit(obj)
            : Operand is null || Operand is OperandProperty p && GetValue(obj, p.PropertyName) == null;

        public override string ToString() => (OperatorType, Operand) switch
        {
            (UnaryOperatorType.Not, NullOperator n) => $"[{n.PropertyName}] Is Not Null",
            (UnaryOperatorType.Not, _) => $"Not ({Operand})",
            (_, OperandProperty p) => $"[{p.PropertyName}] Is Null",
            _ => $"IsNull({Operand})"
        };
    }

    internal sealed class InstanceOfOperator : CriteriaOperator
    {
        readonly string path;
        readonly object type;

        public InstanceOfOperator(string path, object type)
        {
            this.path = path;
            this.type = type;
        }

        public override bool Fit(object obj)
        {
            var value = GetValue(obj, path);
            return value != null && (type is Type t ? t.IsInstanceOfType(value) : IsOfType(value, Convert.ToString(type, CultureInfo.InvariantCulture)));
        }

        public override string ToString() => $"IsInstanceOfType([{path}], {Format(type is Type t ? t.FullName : type)})";
    }

    internal sealed class CriteriaParser
    {
        readonly List<string> tokens = new();
        readonly object[] parameters;
        int position, parameterIndex;

        public CriteriaParser(string text, object[] parameters)
        {
            this.parameters = parameters ?? Array.Empty<object>();
            text ??= "";
            for (int i = 0; i < text.Length;)
            {
                char c = text[i];
                int start = i;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '[')
                {
                    i = text.IndexOf(']', i);
                    if (i < 0) throw new FormatException("Missing ] in criteria: " + text);
                    i++;
                }
                else if (c == '\'')
                {
                    for (i++; ; i++)
                    {
                        if (i >= text.Length) throw new FormatException("Unterminated string in criteria: " + text);
                        if (text[i] != '\'') continue;
                        if (i + 1 < text.Length && text[i + 1] == '\'') { i++; continue; }
                        i++;
                        break;
                    }
                }
                else if ("<>".Contains(c) && i + 1 < text.Length && (text[i + 1] == '=' || (c == '<' && text[i + 1] == '>'))) i += 2;
                else if ("()?,=<>".Contains(c)) i++;
                else if (char.IsDigit(c) || (c == '-' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
                    for (i++; i < text.Length && (char.IsDigit(text[i]) || text[i] == '.'); i++) { }
                else if (char.IsLetter(c) || c == '_')
                    for (i++; i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'); i++) { }
                else throw new FormatException($"Unexpected '{c}' in criteria: {text}");
                tokens.Add(text.Substring(start, i - start));
            }
        }

        string Peek => position < tokens.Count ? tokens[position] : null;

        bool Accept(string token)
        {
            if (!string.Equals(Peek, token, StringComparison.OrdinalIgnoreCase)) return false;
            position++;
            return true;
        }

        void Expect(string token)
        {
            if (!Accept(token)) throw new FormatException($"Expected '{token}' but found '{Peek}'.");
        }

        public CriteriaOperator ParseAll()
        {
            var result = ParseOr();
            if (Peek != null) throw new FormatException($"Unexpected '{Peek}' in criteria.");
            return result;
        }

        CriteriaOperator ParseOr()
        {
            var result = ParseAnd();
            while (Accept("Or")) result |= ParseAnd();
            return result;
        }

        CriteriaOperator ParseAnd()
        {
            var result = ParseTerm();
            while (Accept("And")) result &= ParseTerm();
            return result;
        }

        string ParsePath()
        {
            var token = Peek;
            if (token == null || !token.StartsWith('[')) throw new FormatException($"Expected [property] but found '{token}'.");
            position++;
            return token.Substring(1, token.Length - 2).Trim();
        }

        object ParseValue()
        {
            var token = Peek ?? throw new FormatException("Missing value in criteria.");
            position++;
            if (token == "?")
                return parameterIndex < parameters.Length ? parameters[parameterIndex++] : throw new FormatException("Too few criteria parameters.");
            if (token.StartsWith('\'')) return token.Substring(1, token.Length - 2).Replace("''", "'");
            if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return i;
            if (long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
            if (decimal.TryParse(token, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)) return d;
            throw new FormatException($"Unexpected value '{token}' in criteria.");
        }

        CriteriaOperator ParseTerm()
        {
            if (Accept("("))
            {
                var inner = ParseOr();
                Expect(")");
                return inner;
            }
            if (Accept("Not")) return ParseTerm().Not();
            if (Accept("IsInstanceOfType"))
            {
                Expect("(");
                var path = ParsePath();
                Expect(",");
                var type = ParseValue();
                Expect(")");
                return new InstanceOfOperator(path, type);
            }
            var property = ParsePath();
            if (Accept("Is"))
            {
                bool not = Accept("Not");
                Expect("Null");
                var isNull = new NullOperator(property);
                return not ? isNull.Not() : isNull;
            }
            var op = Peek switch
            {
                "=" => BinaryOperatorType.Equal,
                "<>" => BinaryOperatorType.NotEqual,
                ">" => BinaryOperatorType.Greater,
                "<" => BinaryOperatorType.Less,
                ">=" => BinaryOperatorType.GreaterOrEqual,
                "<=" => BinaryOperatorType.LessOrEqual,
                _ => throw new FormatException($"Unexpected '{Peek}' after [{property}].")
            };
            position++;
            return new BinaryOperator(property, ParseValue(), op);
        }
    }
}

// Stand-in for DevExpress criteria operators (DevExpress.Data.Filtering): in-memory evaluation and the one criteria form the module parses.
using System.Globalization;
using System.Text.RegularExpressions;
using DevExpress.Xpo;

namespace DevExpress.Data.Filtering
{
    public enum BinaryOperatorType { Equal, NotEqual }
    public enum GroupOperatorType { And, Or }
    public enum UnaryOperatorType { Not }

    public abstract class CriteriaOperator
    {
        public abstract bool Fit(object obj);

        public CriteriaOperator Not() => new UnaryOperator(UnaryOperatorType.Not, this);

        public static CriteriaOperator operator &(CriteriaOperator a, CriteriaOperator b) => Combine(GroupOperatorType.And, a, b);
        public static CriteriaOperator operator |(CriteriaOperator a, CriteriaOperator b) => Combine(GroupOperatorType.Or, a, b);

        static CriteriaOperator Combine(GroupOperatorType type, CriteriaOperator a, CriteriaOperator b) =>
            a is null ? b : b is null ? a : new GroupOperator(type, a, b);

        /// <summary>
        /// Only three term shapes joined by And are read here: '[p] Is [Not] Null',
        /// 'IsInstanceOfType([p], ?)' and '[p] = ?'. Anything else throws FormatException, whereas
        /// DevExpress's Parse accepts its whole criteria language, including Or, literals and other
        /// operators.
        /// </summary>
        public static CriteriaOperator Parse(string criteria, params object[] parameters)
        {
            var parametr = 0;
            CriteriaOperator result = null;
            foreach (var term in Regex.Split(criteria, @"\s+And\s+", RegexOptions.IgnoreCase))
            {
                Match m;
                if ((m = Regex.Match(term, @"^\s*\[([^\]]+)\]\s+Is\s+(Not\s+)?Null\s*$", RegexOptions.IgnoreCase)).Success)
                    result &= m.Groups[2].Success ? new NullOperator(m.Groups[1].Value).Not() : new NullOperator(m.Groups[1].Value);
                else if ((m = Regex.Match(term, @"^\s*IsInstanceOfType\(\s*\[([^\]]+)\]\s*,\s*\?\s*\)\s*$", RegexOptions.IgnoreCase)).Success)
                    result &= new InstanceOfOperator(m.Groups[1].Value, parameters[parametr++]);
                else if ((m = Regex.Match(term, @"^\s*\[([^\]]+)\]\s*=\s*\?\s*$")).Success)
                    result &= new BinaryOperator(m.Groups[1].Value, parameters[parametr++], BinaryOperatorType.Equal);
                else
                    throw new FormatException("Unsupported criteria: " + term);
            }
            return result;
        }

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
            return false;
        }

        static bool IsNumeric(object v) => Type.GetTypeCode(v.GetType()) is >= TypeCode.SByte and <= TypeCode.Decimal;

        internal static bool Compare(object a, object b, BinaryOperatorType type)
        {
            bool equal = a == null || b == null ? a == null && b == null
                : IsNumeric(a) && IsNumeric(b) ? Convert.ToDecimal(a) == Convert.ToDecimal(b)
                : ReferenceEquals(a, b) || a.Equals(b);
            return equal == (type == BinaryOperatorType.Equal);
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
            return $"[{PropertyName}] {(OperatorType == BinaryOperatorType.Equal ? "=" : "<>")} {Format(Value)}";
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
            Operands = operands.ToList();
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

        public override bool Fit(object obj) => !Operand.Fit(obj);

        public override string ToString() => Operand is NullOperator n ? $"[{n.PropertyName}] Is Not Null" : $"Not ({Operand})";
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
            return value != null && IsOfType(value, Convert.ToString(type, CultureInfo.InvariantCulture));
        }

        public override string ToString() => $"IsInstanceOfType([{path}], {Format(type)})";
    }
}

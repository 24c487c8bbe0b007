// Stand-in for Autodesk.AutoCAD.EditorInput.SelectionFilter, written for this project: it selects by entity type (DXF name) and layer, with wildcards and -4 operators.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput
{
    public class SelectionFilter
    {
        private readonly TypedValue[] _values;

        public SelectionFilter(TypedValue[] value)
        {
            _values = value ?? new TypedValue[0];
        }

        // The list is an implicit AND of its terms; "<OR" ... "OR>", "<AND", "<NOT" and "<XOR" group terms.
        internal bool Matches(Entity entity)
        {
            int index = 0;
            var terms = new List<bool>();
            while (index < _values.Length) terms.Add(Evaluate(entity, ref index));
            return terms.All(t => t);
        }

        private bool Evaluate(Entity entity, ref int index)
        {
            var value = _values[index++];
            if (value.TypeCode != (int)DxfCode.Operator) return MatchesTerm(entity, value);

            // Only the grouping operators are handled here. The host's filters also take
            // relational tests such as ">=" or "!=" ahead of a numeric group code, and this stub
            // does not support them.
            var op = Convert.ToString(value.Value).Trim().ToUpperInvariant();
            if (!op.StartsWith("<")) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "Unexpected filter operator " + op);
            var name = op.Substring(1);
            var inner = new List<bool>();
            while (index < _values.Length && !IsClosing(_values[index], name)) inner.Add(Evaluate(entity, ref index));
            index++;
            switch (name)
            {
                case "OR": return inner.Any(t => t);
                case "XOR": return inner.Count(t => t) == 1;
                case "NOT": return !inner.All(t => t);
                default: return inner.All(t => t);
            }
        }

        private static bool IsClosing(TypedValue value, string name)
        {
            return value.TypeCode == (int)DxfCode.Operator && string.Equals(Convert.ToString(value.Value).Trim(), name + ">", StringComparison.OrdinalIgnoreCase);
        }

        private static bool MatchesTerm(Entity entity, TypedValue value)
        {
            var pattern = Convert.ToString(value.Value);
            switch (value.TypeCode)
            {
                case (int)DxfCode.Start:
                    return WildcardMatch(RXClass.GetClass(entity.GetType()).DxfName, pattern);
                case (int)DxfCode.LayerName:
                    return WildcardMatch(entity.Layer, pattern);
                // Any group code other than entity type (0) or layer (8) throws in this stub. The
                // host's filters also accept other codes, such as color (62).
                default:
                    throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "Filter group code " + value.TypeCode + " is not supported by the stand-in");
            }
        }

        // The host's wildcards: comma-separated patterns, ~ negates, * any run, ? one character,
        // # a digit, @ a letter, . neither, [..] a set, ` escapes; case does not matter.
        internal static bool WildcardMatch(string text, string patterns)
        {
            text = text ?? string.Empty;
            foreach (var raw in (patterns ?? string.Empty).Split(','))
            {
                bool negate = raw.StartsWith("~");
                var regex = "^" + ToRegex(negate ? raw.Substring(1) : raw) + "$";
                if (Regex.IsMatch(text, regex, RegexOptions.IgnoreCase) != negate) return true;
            }
            return false;
        }

        private static string ToRegex(string pattern)
        {
            var result = new System.Text.StringBuilder();
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                switch (c)
                {
                    case '*': result.Append(".*"); break;
                    case '?': result.Append('.'); break;
                    case '#': result.Append("[0-9]"); break;
                    case '@': result.Append("[A-Za-z]"); break;
                    case '.': result.Append("[^A-Za-z0-9]"); break;
                    case '`': if (i + 1 < pattern.Length) result.Append(Regex.Escape(pattern[++i].ToString())); break;
                    case '[':
                        int end = pattern.IndexOf(']', i + 1);
                        if (end < 0) { result.Append(@"\["); break; }
                        var set = pattern.Substring(i + 1, end - i - 1);
                        result.Append(set.StartsWith("~") ? "[^" + set.Substring(1) + "]" : "[" + set + "]");
                        i = end;
                        break;
                    default: result.Append(Regex.Escape(c.ToString())); break;
                }
            }
            return result.ToString();
        }
    }
}

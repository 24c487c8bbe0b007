/*
 * Value key made of three strings: Equals and GetHashCode use all three, so matching triples act
 * as one key in sets and dictionaries.
 */
namespace LORDETEC.Civil3D.Common.Helpers
{
    public class IssueKey : System.IEquatable<IssueKey>
    {
        /// <summary>
        /// Setters stay public; changing a key while it sits in a hash set or dictionary changes
        /// its hash and makes it unfindable.
        /// </summary>
        public string LineId { get; set; }
        public string FlagId { get; set; }
        public string IssueType { get; set; }

        public IssueKey(string lineId, string flagId, string issueType)
        {
            // Nulls become empty strings, so null and "" inputs give equal keys.
            LineId = lineId ?? string.Empty;
            FlagId = flagId ?? string.Empty;
            IssueType = issueType ?? string.Empty;
        }

        public bool Equals(IssueKey? other)
        {
            if (other == null)
                return false;
            return this.LineId == other.LineId && this.FlagId == other.FlagId && this.IssueType == other.IssueType;
        }

        public override bool Equals(object? obj)
        {
            return this.Equals(obj as IssueKey);
        }

        public override int GetHashCode()
        {
            return (((17 * 23) + (LineId?.GetHashCode() ?? 0)) * 23 + (FlagId?.GetHashCode() ?? 0)) * 23 + (IssueType?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            return $"LineId:{LineId}|FlagId:{FlagId}|Type:{IssueType}";
        }
    }
}

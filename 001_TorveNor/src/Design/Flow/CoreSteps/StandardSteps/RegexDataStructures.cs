/*
 * Serializable copies of System.Text.RegularExpressions captures, matches and groups, so regex
 * results can be passed out as step data. Each constructor copies values from the live object.
 * RegexMatch adds the Success flag, and RegexGroup adds one RegexCapture for each capture the
 * group recorded.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace TorveNor.Design.Flow.CoreSteps.StandardSteps
{
    [DataContract]
    public class RegexCapture
    {
        [DataMember]
        public string Value { get; set; }

        [DataMember]
        public int Index { get; set; }

        [DataMember]
        public int Length { get; set; }

        public RegexCapture() {  }

        public RegexCapture(Capture capture)
        {
            this.Value = capture.Value;
            this.Index = capture.Index;
            this.Length = capture.Length;
        }
    }

    [DataContract]
    public class RegexMatch : RegexCapture
    {
        [DataMember]
        public bool Success { get; set; }

        public RegexMatch() { }

        public RegexMatch(Match match)
            : base(match)
        {
            Success = match.Success;
        }
    }

    [DataContract]
    public class RegexGroup : RegexCapture
    {
        [DataMember]
        public RegexCapture[] Captures { get; set; }

        public RegexGroup() { }

        public RegexGroup(Group group)
            : base(group)
        {
            // A quantified group keeps every repetition, so (\d)+ on "12" gives Captures "1" and
            // "2", while Value holds only the last one, "2". A group that did not take part in the
            // match gives an empty array.
            Captures = group.Captures.Cast<Capture>().Select(c => new RegexCapture(c)).ToArray();
        }
    }
}

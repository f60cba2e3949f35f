/*
 * Names four regex operations: first occurrence, all occurrences, a match test and replacement.
 * Each member has EnumMember so it serializes by data contract, and a Description attribute that
 * gives its readable label.
 */
using TorveNor;
using TorveNor.Design.ConfigurationStorage.Attributes;
using TorveNor.Design.Flow;
using TorveNor.Design.Flow.Mapping;
using TorveNor.Utilities.validation.Rules;
using System.Text.RegularExpressions;

using System.Runtime.Serialization;
using TorveNor.Design.Properties;
using System.ComponentModel;

namespace TorveNor.Design.Flow.CoreSteps.StandardSteps
{
    [DataContract]
    public enum RegexOperation
    {
        [EnumMember]
        [Description("First Occurrence")]
        FirstOccurrence,

        [EnumMember]
        [Description("All Occurrences")]
        AllOccurrences,

        [Description("Is Match")]
        [EnumMember]
        IsMatch,

        [EnumMember]
        [Description("Replace")]
        Replace
    }
}

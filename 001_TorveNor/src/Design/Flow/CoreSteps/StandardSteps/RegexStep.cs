/*
 * A flow step that runs a configured regular expression against an "Input" string. It can return
 * the first match with its groups, all matches with per-group lists, a boolean match test, or a
 * replacement. The pattern, the option names and the operation are the step's stored settings.
 * OutcomeScenarios and InputData build the outputs and inputs the designer shows from those
 * settings, which is why each setter raises change notices for them. Run, OutcomeScenarios and
 * GetValidationIssues all build their Regex through GetRegex. GetRegex caches compiled instances
 * by pattern plus options.
 */
using TorveNor.Design.ConfigurationStorage.Attributes;
using TorveNor.Design.Flow;
using TorveNor.Design.Flow.Mapping;
using TorveNor.Design.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorveNor.Design.Flow.CoreSteps.StandardSteps
{
    /// <summary>
    /// Performs regular expression operations like Match, IsMatch, and Replace.
    /// </summary>
    [ValidationRules]
    [WritableAttribute]
    [AutoRegisterStep("Regular Expression", "Data", "Text")]
    public class RegexStep : BaseFlowAwareStep, ISyncStep, IValidationSource
    {
        #region Private Members

        private const string _outcomeName = "Done";
        private const string _firstMatchResultName = "Regex Match Result";
        private const string _allMatchResultName = "Regex Match Results";
        private const string _isMatchResultName = "Regex Is Match Result";
        private const string _replaceResultName = "Regex Replace Result";
        private const string _groupNameFormatString = "Regex Match Group: {0}";
        private const string _multipleGroupNameFormatString = "Regex Matches Group: {0}";

        [WritableValue]
        private string _regexPattern;

        [WritableValue]
        private RegexOperation _regexOperation;

        [WritableValue]
        private string[] _regexOptionsStrings = new string[0];

        /// <summary>
        /// Compiled regexes are kept here under the key from GetRegexCacheKey, which holds both the
        /// pattern and the options. The two constructor spans are each one hour.
        /// </summary>
        private TimeBoundCache<string, Regex> _cachedRegexes = new TimeBoundCache<string, Regex>(new TimeSpan(1, 0, 0), new TimeSpan(1, 0, 0));

        #endregion

        #region Public Properties

        /// <summary>
        /// The regular expression used by the step.
        /// </summary>
        [PropertyClassification(1, "Pattern", "Regex")]
        public string RegexPattern
        {
            get
            {
                return _regexPattern;
            }
            set
            {
                _regexPattern = value;
                OnPropertyChanged("RegexPattern");
                // The group outputs declared by OutcomeScenarios depend on the group names in the
                // pattern, so they have to be rebuilt whenever the pattern changes.
                OnPropertyChanged("OutcomeScenarios");
            }
        }

        /// <summary>
        /// The options for regular expression processing.
        /// </summary>
        [PropertyClassification(2, "Options", "Regex")]
        [CheckboxListEditor(new string[] { "Culture Invariant", "ECMA Script", "Explicit Capture", "Ignore Case", "Ignore Pattern Whitespace", "Multiline", "Right To Left", "Singleline" })]
        public string[] RegexOptionsStrings
        {
            get
            {
                return _regexOptionsStrings;
            }
            set
            {
                _regexOptionsStrings = value;
                // The Regex constructor accepts ECMAScript only together with IgnoreCase and
                // Multiline. Once "ECMA Script" is ticked, any other ticked names are dropped so
                // that the pattern can still be built.
                if (_regexOptionsStrings.Contains("ECMA Script"))
                {
                    _regexOptionsStrings = _regexOptionsStrings.Intersect(new string[] { "ECMA Script", "Ignore Case", "Multiline" }).ToArray();
                }
                OnPropertyChanged("RegexOptionsStrings");
                OnPropertyChanged("OutcomeScenarios");
            }
        }

        /// <summary>
        /// The operation to use on the pattern.
        /// </summary>
        [PropertyClassification(2, "Operation", "Regex")]
        public RegexOperation Operation
        {
            get
            {
                return _regexOperation;
            }
            set
            {
                _regexOperation = value;
                OnPropertyChanged("Operation");
                // Switching to or from Replace adds or removes the "Replacement" input.
                OnPropertyChanged("InputData");
                OnPropertyChanged("OutcomeScenarios");
            }
        }

        #endregion

        #region Overridden Members

        /// <summary>
        /// The inputs the step consumes.
        /// </summary>
        public DataDescription[] InputData
        {
            get
            {
                List<DataDescription> inputData = new List<DataDescription> { new DataDescription(new DecisionsNativeType(typeof(string)), "Input", false, false, false) };

                if (_regexOperation == RegexOperation.Replace)
                {
                    inputData.Add(new DataDescription(typeof(string), "Replacement") { CanBeNull = false });
                }

                return inputData.ToArray();
            }
        }

        /// <summary>
        /// Runs the step.
        /// </summary>
        public ResultData Run(StepStartData data)
        {
            ResultData result = new ResultData(_outcomeName);

            // A non-string value becomes null here, and the Regex methods below reject a null
            // input.
            string input = data.Data["Input"] as string;

            RegexOptions options = GetRegexOptionsFromStrings(_regexOptionsStrings);
            // GetRegex returns null for a blank or invalid pattern, and the step cannot run
            // without one.
            Regex r = GetRegex(_regexPattern, options);
            if (r == null)
            {
                throw new BusinessRuleException("The regular expression pattern is blank or invalid.");
            }

            switch (_regexOperation)
            {
                case RegexOperation.FirstOccurrence:
                    Match match = r.Match(input);
                    result[_firstMatchResultName] = new RegexMatch(match);
                    // Under ExplicitCapture, unnamed groups don't capture, so GetGroupNames holds
                    // only the named groups, in line with OutcomeScenarios.
                    var groupNames = r.GetGroupNames();
                    // Index 0 of GetGroupNames is "0", the whole match, which RegexMatch already
                    // holds. Numbered groups come before named ones. For example,
                    // "(?<year>\d{4})-(\d\d)" gives the names "0", "1", "year", so the outputs are
                    // "Regex Match Group: 1" and "Regex Match Group: year".
                    for (int i = 1; i < groupNames.Length; i++)
                    {
                        var groupName = groupNames[i];
                        // When a group did not take part in the match, it still returns a Group
                        // object, so every declared output gets a value.
                        var regexGroup = match.Groups[groupName];
                        result[string.Format(_groupNameFormatString, groupName)] = new RegexGroup(regexGroup);
                    }
                    break;
                case RegexOperation.AllOccurrences:
                    var matchList = new List<RegexMatch>();
                    var groupDictionary = new Dictionary<string, List<RegexGroup>>();

                    var groups = r.GetGroupNames();
                    // Each group gets its list up front, so with no matches the group outputs are
                    // empty lists, as OutcomeScenarios declares them.
                    for (int i = 1; i < groups.Length; i++)
                    {
                        groupDictionary.Add(groups[i], new List<RegexGroup>());
                    }
                    // Each match adds one entry to every group list. The lists therefore stay in
                    // step with the match array, and position n in each list belongs to match n.
                    foreach (Match eachMatch in r.Matches(input))
                    {
                        matchList.Add(new RegexMatch(eachMatch));
                        for (int i = 1; i < groups.Length; i++)
                        {
                            var groupName = groups[i];
                            var regexGroup = eachMatch.Groups[groupName];
                            groupDictionary[groupName].Add(new RegexGroup(regexGroup));
                        }
                    }
                    result[_allMatchResultName] = matchList.ToArray();
                    foreach (string groupName in groupDictionary.Keys)
                    {
                        // The output names built here must match the names declared by
                        // OutcomeScenarios for AllOccurrences, so the two format strings have to
                        // stay in line.
                        result[string.Format(_multipleGroupNameFormatString, groupName)] = groupDictionary[groupName].ToArray();
                    }
                    break;

                case RegexOperation.IsMatch:
                    result[_isMatchResultName] = r.IsMatch(input);
                    break;
                case RegexOperation.Replace:
                    // Replacement text follows .NET substitution syntax, so "$1" or "${year}"
                    // inserts group values.
                    string replacement = data.Data["Replacement"] as string;
                    result[_replaceResultName] = r.Replace(input, replacement);
                    break;
                default:
                    // An operation value that is not listed runs as FirstOccurrence.
                    // OutcomeScenarios has no default case, so for such a value it declares only
                    // the bare "Done" outcome.
                    goto case RegexOperation.FirstOccurrence;
            }

            return result;
        }

        public override OutcomeScenarioData[] OutcomeScenarios
        {
            get
            {
                List<OutcomeScenarioData> scenarios = new List<OutcomeScenarioData> { new OutcomeScenarioData(_outcomeName) };

                switch (_regexOperation)
                {
                    case RegexOperation.FirstOccurrence:
                        RegexOptions currentOptions = GetRegexOptionsFromStrings(_regexOptionsStrings);
                        Regex firstOccurrenceRegex = GetRegex(_regexPattern, currentOptions);
                        // When the pattern is blank or does not compile, the outcome is declared
                        // with no outputs, so the designer can still show the step.
                        if (firstOccurrenceRegex == null)
                        {
                            break;
                        }
                        // SortIndex 0 puts the whole match first. The group outputs that follow
                        // use their position in GetGroupNames as their sort index.
                        scenarios[0].AddOutputData(new DataDescription(typeof(RegexMatch), _firstMatchResultName) { SortIndex = 0 });
                        var groupNames = firstOccurrenceRegex.GetGroupNames();
                        for (int i = 1; i < groupNames.Length; i++)
                        {
                            scenarios[0].AddOutputData(new DataDescription(new DecisionsNativeType(typeof(RegexGroup)), string.Format(_groupNameFormatString, groupNames[i])) { SortIndex = i });
                        }
                        break;
                    case RegexOperation.AllOccurrences:
                        RegexOptions localOptions = GetRegexOptionsFromStrings(_regexOptionsStrings);
                        Regex regex = GetRegex(_regexPattern, localOptions);
                        if (regex == null)
                        {
                            break;
                        }
                        scenarios[0].AddOutputData(new DataDescription(typeof(RegexMatch[]), _allMatchResultName));
                        var allGroupNames = regex.GetGroupNames();
                        for (int i = 1; i < allGroupNames.Length; i++)
                        {
                            // Each group output is declared as a list of RegexGroup, matching the
                            // arrays that Run writes for AllOccurrences.
                            scenarios[0].AddOutputData(new DataDescription(new DecisionsNativeType(typeof(RegexGroup)), string.Format(_multipleGroupNameFormatString, allGroupNames[i])) { IsList = true, SortIndex = i });
                        }
                        break;
                    case RegexOperation.IsMatch:
                        // IsMatch and Replace do not compile the pattern here, because their
                        // outputs do not depend on its groups.
                        scenarios[0].AddOutputData(new DataDescription(new DecisionsNativeType(typeof(bool)), _isMatchResultName));
                        break;
                    case RegexOperation.Replace:
                        scenarios[0].AddOutputData(new DataDescription(new DecisionsNativeType(typeof(string)), _replaceResultName));
                        break;
                }


                return scenarios.ToArray();
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns null for a blank pattern, and also for a pattern whose construction throws.
        /// Failures are not cached, so an invalid pattern is tried again on each call.
        /// RegexOptions.Compiled is added only when the Regex is built, so the cache key does not
        /// include it.
        /// </summary>
        public Regex GetRegex(string pattern, RegexOptions options)
        {
            Regex regex = null;
            if (!string.IsNullOrWhiteSpace(pattern))
            {
                string key = GetRegexCacheKey(pattern, options);
                regex = _cachedRegexes[key];
                // A null from the cache counts as a miss.
                if (regex == null)
                {
                    try
                    {
                        regex = new Regex(pattern, options | RegexOptions.Compiled);
                    }
                    catch (Exception)
                    {
                    }
                    if (regex != null)
                        _cachedRegexes[key] = regex;
                }

            }

            return regex;
        }

        public string GetRegexCacheKey(string pattern, RegexOptions options)
        {
            // The options value is appended as an inline regex comment. For example, "a+" with
            // IgnoreCase and Multiline (1 + 2 = 3) gives the key "a+(?#3)". The same pattern under
            // different options therefore gets its own entry.
            return string.Format("{0}(?#{1})", pattern, (int)options);
        }

        public RegexOptions GetRegexOptionsFromStrings(string[] options)
        {
            if (options == null || options.Length == 0)
                return RegexOptions.None;

            // Removing spaces turns the display names into enum member names, and Enum.Parse reads
            // the comma-joined list as combined flags. For example, {"Ignore Case", "Multiline"}
            // becomes "IgnoreCase,Multiline", which is 3. A name that is not a RegexOptions member
            // makes Enum.Parse throw ArgumentException.
            return (RegexOptions)Enum.Parse(typeof(RegexOptions), string.Join(",", options.Select(s => s.Replace(" ", String.Empty)).ToArray()));
        }
        #endregion

        /// <summary>
        /// Implements IValidationSource by validating that if the user specified a pattern, it is valid.
        /// </summary>
        /// <returns>A list of validation issues.</returns>
        public ValidationIssue[] GetValidationIssues()
        {
            // A blank pattern raises no issue here, but Run throws when it meets one.
            if (!string.IsNullOrWhiteSpace(_regexPattern) && GetRegex(_regexPattern, GetRegexOptionsFromStrings(_regexOptionsStrings)) == null)
            {
                return new ValidationIssue[] {
                    new ValidationIssue(this, "Pattern is invalid", "The regular expression pattern is invalid", BreakLevel.Fatal, "RegexPattern")
                };
            }

            return new ValidationIssue[0];
        }
    }
}

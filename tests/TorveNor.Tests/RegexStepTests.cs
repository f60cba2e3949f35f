/*
 * Exercises RegexStep by setting a pattern, option names and an operation, running it on a
 * StepStartData dictionary, and comparing the outputs with the outputs its single outcome
 * declares. The tests cover first and all occurrences, group outputs keyed by group name or
 * number, option filtering under ECMA Script, and validation of invalid and blank patterns.
 */
using System.Collections.Generic;
using System.Linq;
using TorveNor.Design.Flow;
using TorveNor.Design.Flow.CoreSteps.StandardSteps;
using Xunit;

namespace TorveNor.Tests
{
    public class RegexStepTests
    {
        /// <summary>
        /// The pattern has one named group "word" and one unnamed group. .NET numbers unnamed
        /// groups first, so the digits group is 1 and its output key is "Regex Match Group: 1".
        /// </summary>
        private const string Pattern = @"(?<word>[a-z]+)-(\d+)";

        private static RegexStep Step(RegexOperation operation, string pattern = Pattern, params string[] options)
        {
            return new RegexStep { RegexPattern = pattern, RegexOptionsStrings = options, Operation = operation };
        }

        private static ResultData Run(RegexStep step, string input, string replacement = null)
        {
            // Replacement is always passed, and it is null unless a caller supplies one, so every
            // operation sees the same input keys.
            return step.Run(new StepStartData(new Dictionary<string, object> { ["Input"] = input, ["Replacement"] = replacement }));
        }

        private static string[] Declared(RegexStep step)
        {
            // Sorting the names makes comparisons with the run's output keys independent of order.
            return step.OutcomeScenarios.Single().OutputData.Select(d => d.Name).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void FirstOccurrenceGivesTheMatchAndItsGroups()
        {
            RegexStep step = Step(RegexOperation.FirstOccurrence, Pattern, "Ignore Case");
            Assert.Empty(step.GetValidationIssues());

            // Ignore Case lets the lowercase pattern match "ABC-12". It starts at index 2, after
            // "x ", and is 6 characters long.
            ResultData result = Run(step, "x ABC-12 de-3");

            Assert.Equal("Done", result.OutcomeName);
            var match = (RegexMatch)result["Regex Match Result"];
            Assert.True(match.Success);
            Assert.Equal(("ABC-12", 2, 6), (match.Value, match.Index, match.Length));
            Assert.Equal("ABC", ((RegexGroup)result["Regex Match Group: word"]).Value);
            Assert.Equal("12", ((RegexGroup)result["Regex Match Group: 1"]).Captures.Single().Value);
        }

        [Theory]
        [InlineData(RegexOperation.FirstOccurrence, "ab-1 cd-2")]
        [InlineData(RegexOperation.FirstOccurrence, "no match")]
        [InlineData(RegexOperation.AllOccurrences, "ab-1 cd-2")]
        [InlineData(RegexOperation.AllOccurrences, "no match")]
        [InlineData(RegexOperation.IsMatch, "ab-1")]
        [InlineData(RegexOperation.Replace, "ab-1")]
        public void DeclaredOutputsAreTheOnesRunWrites(RegexOperation operation, string input)
        {
            RegexStep step = Step(operation);
            // The run's keys must equal the declared names even when the input has no match, and
            // the Replacement input is declared only for Replace.
            Assert.Equal(Declared(step), Run(step, input, "*").Values.Keys.OrderBy(n => n).ToArray());
            Assert.Equal(operation == RegexOperation.Replace, step.InputData.Any(d => d.Name == "Replacement"));
        }

        [Fact]
        public void AllOccurrencesListsEachGroupPerMatch()
        {
            ResultData result = Run(Step(RegexOperation.AllOccurrences), "ab-1 cd-2");

            Assert.Equal(new[] { "ab-1", "cd-2" }, ((RegexMatch[])result["Regex Match Results"]).Select(m => m.Value));
            Assert.Equal(new[] { "ab", "cd" }, ((RegexGroup[])result["Regex Matches Group: word"]).Select(g => g.Value));
            // With no match, the group output is still written, as an empty array.
            Assert.Empty((RegexGroup[])Run(Step(RegexOperation.AllOccurrences), "none")["Regex Matches Group: word"]);
        }

        [Fact]
        public void ExplicitCaptureKeepsOnlyNamedGroups()
        {
            // Explicit Capture stops the unnamed digits group from capturing, which leaves only
            // the word group and the match result.
            RegexStep step = Step(RegexOperation.FirstOccurrence, Pattern, "Explicit Capture");
            Assert.Equal(new[] { "Regex Match Group: word", "Regex Match Result" }, Declared(step));
            Assert.Equal(Declared(step), Run(step, "ab-1").Values.Keys.OrderBy(n => n));
        }

        [Fact]
        public void EcmaScriptKeepsOnlyIgnoreCaseAndMultiline()
        {
            // .NET allows ECMA Script only together with Ignore Case and Multiline, so the step is
            // expected to drop Singleline and Right To Left. With those two options kept, "^B"
            // matches the "b" that starts the second line of "a\nb".
            RegexStep step = Step(RegexOperation.IsMatch, "^B", "ECMA Script", "Singleline", "Ignore Case", "Right To Left", "Multiline");
            Assert.Equal(new[] { "ECMA Script", "Ignore Case", "Multiline" }, step.RegexOptionsStrings);
            Assert.Equal(true, Run(step, "a\nb")["Regex Is Match Result"]);
        }

        [Fact]
        public void InvalidPatternIsAFatalIssueAndABlankOneStopsTheRun()
        {
            RegexStep step = Step(RegexOperation.FirstOccurrence, "(");
            ValidationIssue issue = Assert.Single(step.GetValidationIssues());
            Assert.Equal(("Pattern is invalid", BreakLevel.Fatal), (issue.Message, issue.BreakLevel));
            // An unparsable pattern declares no outputs at all.
            Assert.Empty(Declared(step));

            // A whitespace-only pattern passes validation but makes Run throw a
            // BusinessRuleException.
            RegexStep blank = Step(RegexOperation.IsMatch, " ");
            Assert.Empty(blank.GetValidationIssues());
            Assert.Throws<BusinessRuleException>(() => Run(blank, "a"));
        }
    }
}

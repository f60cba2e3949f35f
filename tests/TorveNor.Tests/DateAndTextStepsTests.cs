/*
 * Checks the date steps of DateStepsIn30 and the text steps of StringStepAdditionsfor30 against
 * fixed inputs, including the cases that must throw BusinessRuleException.
 */
using System;
using System.Text.RegularExpressions;
using TorveNor;
using TorveNor.Design.Flow.CoreSteps.StandardSteps;
using Xunit;

namespace TorveNor.Tests
{
    public class DateAndTextStepsTests
    {
        /// <summary>
        /// The last day of January in a leap year, so adding a month has to clamp the day.
        /// </summary>
        private static readonly DateTime Source = new DateTime(2024, 1, 31, 10, 0, 0);

        [Fact]
        public void DateStepsMoveTheDate()
        {
            Assert.Equal(new DateTime(2024, 2, 2, 10, 0, 0), DateStepsIn30.AddDays(Source, 2));
            // February 2024 has 29 days, so 31 January plus one month lands on the 29th.
            Assert.Equal(new DateTime(2024, 2, 29, 10, 0, 0), DateStepsIn30.AddMonths(Source, 1));
            Assert.Equal(new DateTime(2024, 1, 31, 9, 30, 0), DateStepsIn30.AddMinutes(Source, -30));
            Assert.Equal(new DateTime(2025, 1, 31, 10, 0, 0), DateStepsIn30.AddYears(Source, 1));
            // Subtracting minus 26 hours adds 26: 31 January 10:00 plus 26 hours is 1 February
            // 12:00.
            Assert.Equal(new DateTime(2024, 2, 1, 12, 0, 0), DateStepsIn30.SubtractTimespan(Source, TimeSpan.FromHours(-26)));
        }

        [Fact]
        public void TextStepsTransformTheText()
        {
            var steps = new StringStepAdditionsfor30();
            Assert.Equal("7--", steps.PadStringToRight("7", "-", 3));
            Assert.Equal("007", steps.PadStringToLeft("7", "0", 3));
            Assert.Equal("ABC", StringStepAdditionsfor30.UpperCase("abc"));
            // The positions come in as 4, 2, yet the cuts fall at 2 and then 4, giving three
            // two-letter pieces.
            Assert.Equal(new[] { "ab", "cd", "ef" }, steps.SplitStringByCharacterPositions("abcdef", new[] { 4, 2 }, true));
            // With IgnoreCase the pattern HELLO matches both words.
            Assert.Equal("bye bye", StringStepAdditionsfor30.RegexReplace("Hello hello", "HELLO", "bye", new[] { RegexOptions.IgnoreCase }));
            // Sixty bytes encode to 80 Base64 characters; with the flag set the result must
            // contain a CRLF break, and without it none.
            string encoded = StringStepAdditionsfor30.Base64Encode(new string('a', 60), true);
            Assert.Equal(new string('a', 60), System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encoded)));
            Assert.Contains("\r\n", encoded);
            Assert.DoesNotContain("\r\n", StringStepAdditionsfor30.Base64Encode(new string('a', 60), false));
        }

        [Fact]
        public void PaddingTakesOneCharacterOnly()
        {
            var steps = new StringStepAdditionsfor30();
            Assert.Throws<BusinessRuleException>(() => steps.PadStringToLeft("7", "ab", 3));
            Assert.Throws<BusinessRuleException>(() => steps.PadStringToRight("7", "ab", 3));
        }

        [Fact]
        public void SplitPastTheEndFailsOnlyWithTheFlag()
        {
            var steps = new StringStepAdditionsfor30();
            // Position 9 lies past the end of the six-character text; with the flag set the call
            // fails and names the index, and without it that cut is dropped, so the rest stays in
            // the last piece.
            var error = Assert.Throws<BusinessRuleException>(() => steps.SplitStringByCharacterPositions("abcdef", new[] { 2, 9 }, true));
            Assert.Contains("Index requested: 9", error.Message);
            Assert.Equal(new[] { "ab", "cdef" }, steps.SplitStringByCharacterPositions("abcdef", new[] { 2, 9 }, false));
        }
    }
}

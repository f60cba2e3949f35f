/*
 * Text helpers for flow steps. They pad a string to a length with a single character, upper-case a
 * string, and cut a string at sorted character positions. They also run a regex replace with
 * OR-combined options and Base64-encode the UTF-8 bytes of a string. Bad padding input and, when
 * requested, cut positions past the end raise BusinessRuleException.
 */
using TorveNor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TorveNor.Design.Flow;
using System.Text.RegularExpressions;

namespace TorveNor.Design.Flow.CoreSteps.StandardSteps
{
    [AutoRegisterMethodsOnClassAttribute(true, "Data", "Text", RegisterForAgents = true)]
    public class StringStepAdditionsfor30
    {
        public string PadStringToRight(string source, string paddingCharacter, int lengthOfResultString)
        {
            // Only a string of exactly one character pads.
            if (paddingCharacter.Length != 1)
            {
                throw new BusinessRuleException("You can only use a 1 character string for padding steps.");
            }

            // The length is the total length of the result. For example, "ab" padded with "*" to 5
            // gives "ab***". A source that is already at least that long is returned unchanged.
            return source.PadRight(lengthOfResultString, paddingCharacter[0]);
        }

        public string PadStringToLeft(string source, string paddingCharacter, int lengthOfResultString)
        {
            if (paddingCharacter.Length != 1)
            {
                throw new BusinessRuleException("You can only use a 1 character string for padding steps.");
            }

            return source.PadLeft(lengthOfResultString, paddingCharacter[0]);
        }

        public static string UpperCase(string value)
        {
            return value.ToUpper();
        }

        public string[] SplitStringByCharacterPositions(string source, int[] positions, bool failIfPositionNotFound)
        {
            if (source == null)
                return null;

            List<string> retVal = new List<string>();

            // The caller's array is sorted in place, so cut positions may be given in any order.
            Array.Sort(positions);
            var i = 0;
            for (int x = 0; x < positions.Length; x++)
            {
                // A position at or past the end either throws or stops the cutting. The text from
                // the last valid cut onward is then added as the final piece.
                if (positions[x] >= source.Length)
                {
                    if(failIfPositionNotFound)
                    {
                        throw new BusinessRuleException("The source text is not long enough.  Index requested: " + positions[x] + " but total length: " + source.Length);
                    }
                    break;
                }
                // Each piece runs from the previous cut up to the current one. For example,
                // "abcdef" with positions [2, 4] gives "ab", "cd", "ef". A position of 0, or a
                // repeated position, gives an empty piece.
                retVal.Add(source.Substring(i, positions[x] - i));
                i = positions[x];
            }

            // Add the remainder, if any text is left after the last cut.
            if (i < source.Length)
            {
                retVal.Add(source.Substring(i));
            }

            return retVal.ToArray();
        }

        public static string RegexReplace(string input, string pattern, string replacement, RegexOptions[] options)
        {
            RegexOptions regexOptions = RegexOptions.None;
            if (options != null && options.Length > 0)
            {
                foreach (var currentOption in options)
                {
                    // The chosen options are OR-ed into one flags value, so a repeated option has
                    // no extra effect.
                    regexOptions |= currentOption;

                }
            }
            return Regex.Replace(input, pattern, replacement, regexOptions);
        }

        public static string Base64Encode(string source, bool insertLineBreaks)
        {
            var byteArr = Encoding.UTF8.GetBytes(source);

            // With InsertLineBreaks, Convert inserts a line break after every 76 output
            // characters.
            return Convert.ToBase64String(byteArr, insertLineBreaks ? Base64FormattingOptions.InsertLineBreaks : Base64FormattingOptions.None);
        }
    }
}

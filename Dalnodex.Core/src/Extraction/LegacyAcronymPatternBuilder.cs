/*
 * Builds one compiled regex from the selected acronym categories. Each set flag adds an
 * alternative, and the alternatives are joined with |. The group is wrapped in lookarounds, so a
 * match cannot start or end inside a longer run of ASCII letters or digits.
 */
using System.Text.RegularExpressions;

namespace Dalnodex.Core.Extraction;

public static class LegacyAcronymPatternBuilder
{
    private const string TokenStartBoundary = @"(?<![A-Za-z0-9])";
    private const string TokenEndBoundary = @"(?![A-Za-z0-9])";

    public static Regex Build(AcronymCategory categories)
    {
        // With no category the alternation would be empty, and the pattern would match the empty
        // string at every token boundary.
        if (categories == AcronymCategory.None)
        {
            throw new ArgumentException("At least one acronym category must be selected.", nameof(categories));
        }

        var alternatives = new List<string>();

        if (categories.HasFlag(AcronymCategory.TwoPlusCapitalLetters))
        {
            alternatives.Add(@"[A-Z]{2,}");
        }

        // Every run of three or more capitals already matches [A-Z]{2,}, so this alternative adds
        // something only when the two-letter category is off.
        if (categories.HasFlag(AcronymCategory.ThreePlusCapitalLetters) && !categories.HasFlag(AcronymCategory.TwoPlusCapitalLetters))
        {
            alternatives.Add(@"[A-Z]{3,}");
        }

        if (categories.HasFlag(AcronymCategory.LowercaseLetters))
        {
            alternatives.Add(@"(?:[A-Z]+(?:[a-z][A-Z]+)+|[a-z][A-Z]{2,}(?:[a-z][A-Z]+)*)");
        }

        if (categories.HasFlag(AcronymCategory.Numbers))
        {
            // The lookaheads require at least one letter and one digit, e.g. F16 matches here, but
            // 1234 and ABC do not.
            alternatives.Add(@"(?=[A-Z0-9]*[A-Z])(?=[A-Z0-9]*\d)[A-Z0-9]{2,}");
        }

        if (categories.HasFlag(AcronymCategory.Dashes))
        {
            alternatives.Add(@"[A-Z0-9]+-[A-Z]+");
        }

        if (categories.HasFlag(AcronymCategory.Slashes))
        {
            alternatives.Add(@"[A-Z]+/[A-Z]+");
        }

        if (categories.HasFlag(AcronymCategory.Ampersands))
        {
            alternatives.Add(@"[A-Z]+&[A-Z]+");
        }

        if (categories.HasFlag(AcronymCategory.Periods))
        {
            alternatives.Add(@"(?:[A-Z]\.){2,}");
        }

        var combined = string.Join("|", alternatives);
        return new Regex($"{TokenStartBoundary}(?:{combined}){TokenEndBoundary}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }
}

/*
 * Option enums for acronym extraction: a combinable set of pattern categories, plus sort order,
 * page reporting and document fidelity choices.
 */
namespace Dalnodex.Core.Extraction;

/// <summary>
/// Each value is a single bit, so categories combine with |.
/// </summary>
[Flags]
public enum AcronymCategory
{
    None = 0,
    TwoPlusCapitalLetters = 1 << 0,
    ThreePlusCapitalLetters = 1 << 1,
    LowercaseLetters = 1 << 2,
    Numbers = 1 << 3,
    Dashes = 1 << 4,
    Slashes = 1 << 5,
    Ampersands = 1 << 6,
    Periods = 1 << 7,
}

public enum AcronymSortMode
{
    Alphabetical,
    FirstAppearance,
}

public enum PageReportingMode
{
    FirstPage,
    AllPages,
}

public enum DocumentFidelity
{
    StructureOnly,
    PageExact,
}

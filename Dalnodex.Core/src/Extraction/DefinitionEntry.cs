/*
 * Pairs an acronym with the definition text supplied for it.
 */
namespace Dalnodex.Core.Extraction;

public sealed record DefinitionEntry(string Acronym, string Definition);

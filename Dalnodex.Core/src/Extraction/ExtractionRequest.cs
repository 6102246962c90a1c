/*
 * Options for one extraction run: input paths, acronym categories, sorting, page reporting and
 * whether exact Word pages are required.
 */
namespace Dalnodex.Core.Extraction;

public sealed record ExtractionRequest(
    string DocumentPath,
    string DefinitionWorkbookPath,
    AcronymCategory Categories,
    AcronymSortMode SortMode,
    PageReportingMode PageMode,
    bool RequireExactWordPageNumbers = true);

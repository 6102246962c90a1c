/*
 * Holds the extracted text of one numbered page of a document.
 */
namespace Dalnodex.Core.Extraction;

public sealed record DocumentPage(int PageNumber, string Text);

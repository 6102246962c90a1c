/*
 * Extracted pages plus fidelity and source kind; CombinedText joins the page texts in list order
 * with newline separators.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalnodex.Core.Extraction;

public sealed record DocumentText(
    IReadOnlyList<DocumentPage> Pages,
    DocumentFidelity Fidelity,
    string SourceKind)
{
    public string CombinedText => string.Join(Environment.NewLine, Pages.Select(page => page.Text));
}

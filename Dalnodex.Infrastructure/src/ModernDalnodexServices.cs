/*
 * Connects the concrete infrastructure to the core extraction and export abstractions.
 * CreateExtractionWorkflow passes the workflow three text extractors in a fixed array order, plus
 * the definition, acronym and layout services. CreateExporters indexes each exporter by its Format
 * string.
 */
using Dalnodex.Core.Extraction;
using Dalnodex.Infrastructure.Documents;
using Dalnodex.Infrastructure.Office;

namespace Dalnodex.Infrastructure
{
    public static class ModernDalnodexServices
    {
        public static IExtractionWorkflow CreateExtractionWorkflow()
        {
            return new ExtractionWorkflow(
                new IDocumentTextExtractor[]
                {
                    new WordAutomationTextExtractor(),
                    new OpenXmlDocxTextExtractor(),
                    new PdfTextExtractor()
                },
                new ClosedXmlDefinitionProvider(),
                new RegexAcronymExtractor(),
                new WordAutomationLayoutService());
        }

        public static IReadOnlyDictionary<string, IResultExporter> CreateExporters()
        {
            return new IResultExporter[]
            {
                new CsvResultExporter(),
                new OpenXmlWordTableResultExporter()
            }.ToDictionary(
                exporter => exporter.Format,
                StringComparer.OrdinalIgnoreCase);
        }
    }
}

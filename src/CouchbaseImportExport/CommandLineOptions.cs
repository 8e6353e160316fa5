/*
 * Holds the parsed command-line switches: an optional folder path, an optional view given as
 * design document and view name joined by a comma, and import and export flags.
 */
using CommandLine;

namespace CouchbaseImportExport
{
    public class CommandLineOptions
    {
        [Option('p', "path", Required = false, HelpText = "A mappa ahová az elemek mentésre kerülnek / beolvasára")]
        public string Path { get; set; }

        [Option('v', "view", Required = false, HelpText = "A view DesignDocument,ViewName formában")]
        public string View { get; set; }

        /// <summary>
        /// Import and export sit in different option sets, so the parser rejects a command line
        /// that gives both.
        /// </summary>
        [Option('i', "import", Required = false, SetName = "import",
          HelpText = "Importálás, vagyis a lokál adatok mentése Couchbase-be (-i / -e megadása kötelező)")]
        public bool IsImport { get; set; }

        [Option('e', "export", Required = false, SetName = "export",
          HelpText = "Exportálás, vagyis a Couchbase-ből adatok mentése lokális fájlrendszerbe (-i / -e megadása kötelező)")]
        public bool IsExport { get; set; }
    }
}

/*
 * Entry point that validates the options, reads the download chunk size from app settings, opens
 * the first configured bucket and then runs either export or import. Export asks the Couchbase
 * service for the keys in a view and has it write the documents to disk in chunks. Import hands
 * the file service's per-folder groups to the same service. The static fields are filled in Main
 * before either path runs, and each path subscribes its progress event before starting the
 * transfer.
 */
using Couchbase;
using Couchbase.Core;
using CommandLine;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CMS.Core;
using Couchbase.Configuration.Client;

namespace CouchbaseImportExport
{
    public class Program
    {
        private static CommandLineOptions options = new CommandLineOptions();

        private static CouchbaseService couchbaseService;

        private static FileService fileService;

        private static string path;

        public static void Main(string[] args)
        {
            var parser = new Parser(settings =>
            {
                settings.HelpWriter = Console.Error;
            });

            // Stops when parsing fails, when neither -i nor -e is given, or when exporting without
            // a comma in the view; "-e -v design" fails, and a missing view gives null, which the
            // "!= true" test also rejects.
            if (parser.ParseArguments<CommandLineOptions>(args).WithParsed(parsed => options = parsed).Tag != ParserResultType.Parsed
                || !(options.IsImport || options.IsExport) || (options.IsExport && options.View?.Contains(',') != true))
            {
                Console.WriteLine("Hiba történt a paraméterek felinicialiálásánál!");
                return;
            }
            else
            {
                int documentDownloadChunkSize;
                // A missing, non-numeric, zero or negative setting falls back to 100000.
                if (!int.TryParse(ConfigurationManager.AppSettings["documentDownloadChunkSize"], out documentDownloadChunkSize) || documentDownloadChunkSize <= 0)
                {
                    documentDownloadChunkSize = 100000;
                }

                // Trailing separators are trimmed, so "C:\data\" becomes "C:\data"; without -p the
                // application's base directory is used.
                path = options.Path?.TrimEnd('\\').TrimEnd('/') ?? AppDomain.CurrentDomain.BaseDirectory;
                fileService = new FileService(path);

                var cluster = new Cluster("Couchbase");

                // Only the first bucket configuration is used, and First throws if none is
                // configured.
                var bucketConfig = cluster.Configuration.BucketConfigs.First().Value;

                couchbaseService = new CouchbaseService(cluster.OpenBucket(bucketConfig.BucketName), fileService, documentDownloadChunkSize);

                if (options.IsExport)
                {
                    // Blocks Main until the async export completes; any failure surfaces from Wait
                    // wrapped in an AggregateException.
                    Task.Run(async () => { await Export(); }).Wait();
                }
                else
                {
                    Import();
                }
            }

            Console.WriteLine("Kész");
        }

        private static async Task Export()
        {
            Console.WriteLine("View lekérése Couchbaseből");
            IEnumerable<string> keys;
            // "design,view" splits into the design document name and the view name.
            couchbaseService.GetDocumentKeysFromView(options.View.Split(','), out keys);

            Console.WriteLine("Exportálandó dokumentumok száma a view alapján (a view cache-elése miatt ennél kevesebb dokumentumot fog exportálni):  {0:n0}", keys.Count());

            //Copy Documents from Couchbase to DiskDirectory on Disk with C# Dataflows
            Console.WriteLine("{0} - Dokumentumok lekérése Couchbaseből és disk-re írása (Chunk size: {1:n0})", DateTime.Now.ToString("hh:mm"), couchbaseService.ChunkSize);
            // Subscribed before the export starts so that no progress notification is missed.
            couchbaseService.ExportedDocumentCountChanged += (sender, savedDocumentCount) => { Console.WriteLine(" - {0} - Exportálva: {1:n0}", DateTime.Now.ToString("hh:mm"), savedDocumentCount); };
            await couchbaseService.ExportDocuments(keys);
        }

        private static void Import()
        {
            Console.WriteLine("Dokumentumok beolvasása fileból és CB-be mentése (könyvtáranként)");
            // Nothing is read from disk yet; files are loaded as the service enumerates each
            // group.
            var documentsGroupedByDirectory = fileService.GetAllDocumentsGroupedByDirectory();
            couchbaseService.ImportedDocumentCountChanged += (sender, loadedDocumentCount) => { Console.WriteLine(" - Importálva: {0:n0}", loadedDocumentCount); };
            couchbaseService.ImportDocuments(documentsGroupedByDirectory);
        }
    }
}

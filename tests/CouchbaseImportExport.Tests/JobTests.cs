/*
 * Runs end-to-end import and export against the stub Couchbase server, either through Program.Main
 * or through CouchbaseService directly. Documents are stored on disk as files named by FileName.
 * The tests check that imports land in the bucket and that only accepted documents are counted.
 * They also check that exports follow a view and are split into folders by chunk size, and that
 * invalid option sets are rejected with a console message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace CouchbaseImportExport.Tests
{
    /// <summary>
    /// One fixture, and so one stub server and bucket, is shared by every test in this class.
    /// </summary>
    public class JobTests : IClassFixture<CouchbaseServerFixture>
    {
        private readonly CouchbaseServerFixture fixture;

        public JobTests(CouchbaseServerFixture fixture)
        {
            this.fixture = fixture;
        }

        public static string NewDirectory()
        {
            // A fresh random temp folder keeps tests from seeing each other's files.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        public static string FileName(string key)
        {
            // Matches Base64Encode plus ".document"; for example, key "a" gives "YQ==.document".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(key)) + ".document";
        }

        [Fact]
        public void ImportUpsertsTheDocumentsOfSubfoldersAndOfTheFolder()
        {
            var input = NewDirectory();
            // The non-ASCII key checks that file names round-trip keys through UTF-8.
            var documents = new Dictionary<string, string> { { "import-1", "{\"n\":1}" }, { "import-é", "{\"n\":2}" } };
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(input, "00001")).FullName, FileName("import-1")), documents["import-1"]);
            File.WriteAllText(Path.Combine(input, FileName("import-é")), documents["import-é"]);

            Program.Main(new[] { "-i", "-p", input });

            Assert.All(documents, document => Assert.Equal(document.Value, fixture.Bucket.Get<string>(document.Key).Value));
        }

        [Fact]
        public void ImportCountsOnlyTheDocumentsThatTheBucketTook()
        {
            var counts = new List<long>();
            var service = new CouchbaseService(fixture.Bucket, null, 1);
            service.ImportedDocumentCountChanged += (sender, count) => counts.Add(count);

            // The 21 MB value is expected to be refused by the bucket, so the event fires once
            // with count 1.
            service.ImportDocuments(new[] { new Dictionary<string, string> { { "small", "{}" }, { "too-large", new string('a', 21 * 1024 * 1024) } } });

            Assert.Equal(new long[] { 1 }, counts);
        }

        [Fact]
        public void ExportWritesTheDocumentsThatTheViewLists()
        {
            var output = NewDirectory();
            fixture.Bucket.Upsert("export-1", "{\"export\":true}");
            fixture.Bucket.Upsert("export-2", "{\"export\":true,\"n\":2}");
            fixture.Bucket.Upsert("export-3", "{\"export\":false}");
            // The view's map emits only documents whose export field is true, so export-3 must not
            // be written.
            new WebClient().UploadString("http://127.0.0.1:8092/default/_design/ddoc", "PUT",
                "{\"views\":{\"view\":{\"map\":\"function (doc, meta) { if (doc.export) { emit(meta.id, null); } }\"}}}");

            Program.Main(new[] { "-e", "-v", "ddoc,view", "-p", output });

            var files = Directory.GetFiles(output, "*", SearchOption.AllDirectories);
            // Each exported file must sit exactly one folder below the output folder.
            Assert.All(files, file => Assert.Equal(output, Path.GetDirectoryName(Path.GetDirectoryName(file))));
            Assert.Equal(new Dictionary<string, string> { { FileName("export-1"), "{\"export\":true}" }, { FileName("export-2"), "{\"export\":true,\"n\":2}" } },
                files.ToDictionary(Path.GetFileName, File.ReadAllText));
        }

        [Theory]
        [InlineData("-i -e")]
        [InlineData("")]
        [InlineData("-e")]
        public void ImportAndExportTogetherNeitherOrExportWithoutViewAreRefused(string modes)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // RemoveEmptyEntries turns the empty case into no mode options, leaving only "-p".
                Program.Main(modes.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Concat(new[] { "-p", NewDirectory() }).ToArray());
            }
            finally
            {
                Console.SetOut(console);
            }

            // The exact message, including the trailing newline, is what Program writes for every
            // refused option set.
            Assert.Equal("Hiba történt a paraméterek felinicialiálásánál!" + Environment.NewLine, output.ToString());
        }

        [Fact]
        public async Task ExportWritesAFolderAChunkAndLeavesOutMissingDocuments()
        {
            var output = NewDirectory();
            foreach (var key in new[] { "chunk-1", "chunk-2", "chunk-3" })
            {
                fixture.Bucket.Upsert(key, "{}");
            }

            // Four keys with a chunk size of 2, where "missing" has no document, should give
            // folders of two and one files.
            await new CouchbaseService(fixture.Bucket, new FileService(output), 2).ExportDocuments(new[] { "chunk-1", "chunk-2", "missing", "chunk-3" });

            Assert.Equal(new[] { 1, 2 }, Directory.GetDirectories(output).Select(directory => Directory.GetFiles(directory).Length).OrderBy(count => count));
        }
    }
}

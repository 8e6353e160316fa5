/*
 * Tests how FileService groups document files found under an input folder. It creates files whose
 * names are Base64 keys ending in ".document" and asserts the resulting groups of keys. Each
 * subfolder forms one group, in any order, followed by the folder's own files. A later check shows
 * that a folder with no document files yields no group.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CouchbaseImportExport.Tests
{
    public class FileServiceTests
    {
        [Fact]
        public void DocumentsAreGroupedBySubfolderThenTheFolderItself()
        {
            var input = JobTests.NewDirectory();
            // "other.txt" lacks the ".document" ending, so it must not appear in any group.
            foreach (var file in new[] { Path.Combine("a", JobTests.FileName("a1")), Path.Combine("a", JobTests.FileName("a2")), Path.Combine("a", "other.txt"), Path.Combine("b", JobTests.FileName("b1")), JobTests.FileName("root") })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(input, file)));
                File.WriteAllText(Path.Combine(input, file), "{}");
            }
            var fileService = new FileService(input);

            var groups = fileService.GetAllDocumentsGroupedByDirectory().Select(group => string.Join(",", group.Select(document => document.Key).OrderBy(key => key))).ToList();
            // The two subfolder groups are sorted before comparing because their order is not
            // asserted.
            Assert.Equal(new[] { "a1,a2", "b1" }, groups.Take(2).OrderBy(group => group));
            Assert.Equal(new[] { "root" }, groups.Skip(2));

            File.Delete(Path.Combine(input, JobTests.FileName("root")));
            // With the root document gone, the folder itself contributes no empty group.
            Assert.Equal(2, fileService.GetAllDocumentsGroupedByDirectory().Count());
        }
    }
}

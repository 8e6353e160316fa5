/*
 * Stores documents as one file per key under numbered chunk folders, and reads them back grouped
 * by folder. Export writes each chunk into a zero-padded subfolder of the base path. Import
 * enumerates those subfolders first, then any loose files in the base path itself. Keys are
 * Base64-encoded into file names ending in ".document" and decoded again on reading, and values
 * are stored as the file text.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using CMS.Core.Extensions;

namespace CouchbaseImportExport
{
    public class FileService
    {
        private readonly string basePath;

        public FileService(string basePath)
        {
            this.basePath = basePath;
        }

        public void SaveToDisk(IEnumerable<KeyValuePair<string, string>> documents, int chunkNumber)
        {
            //Create directory
            var directoryPath = Path.Combine(basePath, chunkNumber.ToString("D5"));
            // An existing folder is kept, and File.CreateText overwrites a file with the same
            // name, so saving a chunk again replaces its documents.
            Directory.CreateDirectory(directoryPath);

            foreach (var document in documents)
            {
                using (var fs = File.CreateText(Path.Combine(directoryPath, $"{document.Key.Base64Encode()}.document")))
                {
                    fs.Write(document.Value);
                }
            }
        }

        public async Task SaveToDiskAsync(IEnumerable<KeyValuePair<string, string>> documents, int chunkNumber)
        {
            //Create directory
            var directoryPath = Path.Combine(basePath, chunkNumber.ToString("D5"));
            Directory.CreateDirectory(directoryPath);

            foreach (var document in documents)
            {
                using (StreamWriter fileStream = File.CreateText(Path.Combine(directoryPath, $"{document.Key.Base64Encode()}.document")))
                {
                    await fileStream.WriteAsync(document.Value);
                }
            }
        }

        /// <summary>
        /// A lazy iterator in which each yielded group is itself a deferred query, so file text is
        /// read only while the caller enumerates that group, and read again on each enumeration.
        /// </summary>
        public IEnumerable<IEnumerable<KeyValuePair<string, string>>> GetAllDocumentsGroupedByDirectory()
        {
            var directory = new DirectoryInfo(basePath);

            //SubDirectories
            foreach (var subDirectory in directory.EnumerateDirectories())
            {
                yield return GetDocumentsFromDirectory(subDirectory);
            }

            //Directory
            var directoryDocuments = GetDocumentsFromDirectory(directory);
            // Subfolders are yielded even when empty, but the base folder's own files form a group
            // only when at least one exists.
            if (directoryDocuments.Any())
            {
                yield return directoryDocuments;
            }
        }

        /// <summary>
        /// Enumarate *.document files only in directory (not in subdirectories)
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> GetDocumentsFromDirectory(DirectoryInfo directory)
        {
            // Strips the extension, decodes the remaining name back into the key, and pairs it
            // with the file's full text.
            return directory.GetFiles("*.document", SearchOption.TopDirectoryOnly)
               .Select(r => new KeyValuePair<string, string>(r.Name.Replace(".document", string.Empty).Base64Decode(), File.ReadAllText(r.FullName)));
        }
    }
}

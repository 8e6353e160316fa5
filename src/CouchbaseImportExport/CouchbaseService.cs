using System;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Couchbase.Core;

namespace CouchbaseImportExport
{
    public class CouchbaseService
    {
        private readonly IBucket bucket;

        private readonly FileService fileService;

        // This object is used to synchronize access to the list.
        private static object thisLock = new object();

        /// <summary>
        /// Static, so directory numbering carries on across instances and calls instead of
        /// restarting at one.
        /// </summary>
        private static int chunkNumber = 0;

        public event EventHandler<long> ExportedDocumentCountChanged;

        public event EventHandler<long> ImportedDocumentCountChanged;

        public int ChunkSize { get; private set; }

        public CouchbaseService(IBucket bucket, FileService fileService, int chunkSize)
        {
            this.bucket = bucket;
            this.fileService = fileService;
            this.ChunkSize = chunkSize;
        }

        /// <summary>
        /// viewName needs at least two entries: the design document, then the view name. Stale
        /// False makes the index update before the query answers. A key that appears in several
        /// rows is listed once.
        /// </summary>
        public void GetDocumentKeysFromView(string[] viewName, out IEnumerable<string> documentKeys)
        {
            var qry = bucket.CreateQuery(viewName[0], viewName[1]).Reduce(false).InclusiveEnd(true).Stale(Couchbase.Views.StaleState.False);
            var result = bucket.Query<string>(qry);
            documentKeys = result.Rows.Select(row => row.Id).Distinct().ToList();
        }

        public async Task ExportDocuments(IEnumerable<string> keys)
        {
            long exportedDocumentCount = 0;
            var cancellationToken = default(CancellationToken);

            //dataflow nodes
            var block = new ActionBlock<List<KeyValuePair<string, string>>>(
                async chunkDocuments =>
                {
                    lock (thisLock)
                    {
                        chunkNumber++;
                    }

                    //Write to disk
                    await fileService.SaveToDiskAsync(chunkDocuments, chunkNumber);

                    //^Not correct with multithread usage
                    lock (thisLock)
                    {
                        exportedDocumentCount += chunkDocuments.Count();
                        ExportedDocumentCountChanged?.Invoke(this, exportedDocumentCount);
                    }
                },
                new ExecutionDataflowBlockOptions
                {
                    BoundedCapacity = 10000,
                    CancellationToken = cancellationToken,
                    MaxDegreeOfParallelism = Environment.ProcessorCount
                });

            //Get documents from CB by key
            IEnumerable<string> keysChunk = null;
            IDictionary<string, Couchbase.IOperationResult<string>> documents = null;

            // With 250 keys and a ChunkSize of 100, the loop sends chunks of 100, 100 and 50.
            while (keys.Any())
            {
                keysChunk = keys.Take(ChunkSize);
                keys = keys.Skip(ChunkSize);

                //Get documents in chunk size
                documents = bucket.Get<string>(keysChunk.ToList());

                var exportDocuments = new List<KeyValuePair<string, string>>(ChunkSize);

                foreach (var key in keysChunk)
                {
                    Couchbase.IOperationResult<string> resultValue;
                    // Keys missing from the result, or whose get failed, are dropped without
                    // notice, so a chunk can hold fewer than ChunkSize documents.
                    if (documents.TryGetValue(key, out resultValue) && resultValue != null && resultValue.Success)
                    {
                        exportDocuments.Add(new KeyValuePair<string, string>(key, resultValue.Value));
                    }
                }

                // SendAsync waits while the block already holds BoundedCapacity chunks, which
                // limits how many fetched chunks wait in memory.
                await block.SendAsync(exportDocuments, cancellationToken);
            }

            // The method returns only after every queued chunk has been written, and Completion
            // carries any exception thrown while writing.
            block.Complete();
            await block.Completion;
        }

        /// <summary>
        /// Documents are upserted one at a time. A failed upsert is neither counted nor retried.
        /// The total is reported once per directory, so an empty directory repeats the previous
        /// total.
        /// </summary>
        public void ImportDocuments(IEnumerable<IEnumerable<KeyValuePair<string, string>>> documentsGroupedByDirectory)
        {
            int importedDocumentCount = 0;

            foreach (var documents in documentsGroupedByDirectory)
            {
                //Insert Directory by Directory
                foreach (var document in documents)
                {
                    if (bucket.Upsert(document.Key, document.Value).Success)
                    {
                        importedDocumentCount++;
                    }
                }

                ImportedDocumentCountChanged?.Invoke(this, importedDocumentCount);
            }
        }
    }
}

/*
 * Loads the Russian stop-word list from a resource embedded in this assembly and caches it per
 * provider instance. The first call reads the file under a lock, and later calls return the cached
 * object as an already completed task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic;

public class ElasticAnalyzerSettingsProvider : IElasticAnalyzerSettingsProvider
{
    public Task<ElasticAnalyzerSettings> GetAnalyzerSettings(CancellationToken cancellationToken = default)
    {
        if (_analyzerSettings != null)
        {
            return Task.FromResult(_analyzerSettings);
        }

        // The lock object is static, so loads in all provider instances run one at a time, while
        // each instance keeps its own cache.
        lock (_syncRoot)
        {
            // Another thread may have filled the cache while this one waited, so the check is
            // repeated to avoid reading the file twice.
            if (_analyzerSettings != null)
            {
                return Task.FromResult(_analyzerSettings);
            }

            var resourcesStopWordsFileName = "Briraria.Platform.Search.Indexer.Services.Indexer.Elastic.Resources.briraria_russian_stopwords.txt";

            var assembly = Assembly.GetExecutingAssembly();

            var stream = assembly.GetManifestResourceStream(resourcesStopWordsFileName);

            try
            {
                // The method is not async, so this exception reaches the caller directly rather
                // than as a faulted task; nothing is cached, and the next call tries again.
                if (stream == null)
                {
                    throw new Exception("Не удалось получить доступ к файлу со стоп-словами briraria_russian_stopwords.txt");
                }

                List<string> analyzerStopWords = new List<string>();

                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    while (!reader.EndOfStream)
                    {
                        // Lines are kept exactly as read, blank lines included.
                        analyzerStopWords.Add(reader.ReadLine());
                    }
                }

                return Task.FromResult(_analyzerSettings = new ElasticAnalyzerSettings()
                {
                    RussianStopWords = analyzerStopWords
                });
            }
            finally
            {
                stream?.Dispose();
            }
        }
    }

    private static readonly object _syncRoot = new object();

    private ElasticAnalyzerSettings _analyzerSettings;
}

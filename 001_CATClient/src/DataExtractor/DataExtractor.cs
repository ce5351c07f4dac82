/*
 * Base type for extractors that turn one file into a field-to-value dictionary.
 */
using System.Collections.Generic;
using System.IO;

namespace PrinoVan.DataExtractor
{
    public abstract class DataExtractor
    {
        public abstract Dictionary<string, object> ExtractData(DirectoryInfo targetDirectory, FileInfo fileInfo);
    }
}

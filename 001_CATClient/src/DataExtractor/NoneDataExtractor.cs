/*
 * Extractor that supplies no metadata: each call returns a new, empty dictionary and never null.
 */
using System.Collections.Generic;
using System.IO;

namespace PrinoVan.DataExtractor
{
    public class NoneDataExtractor : DataExtractor
    {
        public override Dictionary<string, object> ExtractData(DirectoryInfo targetDirectory, FileInfo fileInfo)
        {
            return new Dictionary<string, object>();
        }
    }
}

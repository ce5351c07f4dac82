/*
 * Reads order and vehicle metadata for a file from the nearest index.xml, searching from the
 * file's folder upward toward the target directory. Each field comes from its own regular
 * expression, run on the raw text of the index without parsing it as XML. A missed field is either
 * stored as an empty string or left out, depending on its flags. The result is null when no index
 * file is found or when a field marked required cannot be matched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace PrinoVan.DataExtractor
{
    public class IxvivanAirDataExtractor : DataExtractor
    {
        private const string INDEX_METADATA_FILENAME = "index.xml";

        /// <summary>
        /// Each entry is (pattern, capture group index, required, empty). A miss on a required
        /// field aborts the whole extraction, and empty stores "" instead of omitting the key. Only
        /// the first match in the text is used.
        /// </summary>
        private static readonly Dictionary<string, (string regex, int group, bool required, bool empty)> FIELD_DEFINITIONS =
        new Dictionary<string, (string regex, int group, bool required, bool empty)> {
            ["work_order_ref"] = ("<orderNumber>([0-9]+)</orderNumber>", 1, false, true),
            ["company_outlet_ref"] = ("<outlet>([0-9\\-]+)</outlet>", 1,false, false),
            ["company_retailer_number"] = ("<buNo>([0-9\\-]+)</buNo>", 1, false, false),
            ["vehicle_manufacturer_code"] = ("<ixvivanGroupBrand>([A-Za-z]+)</ixvivanGroupBrand>", 1, false, true),
            ["vehicle_model_code"] = ("<modelCode>([0-9A-Z]+)</modelCode>", 1,false, true),
            ["vehicle_model_name"] = ("<modelDesignation>([0-9A-Za-z ]+)</modelDesignation>", 1, false, true),
            ["vehicle_color"] = ("<color>([^<]+)</color>", 1, false, true),
            ["vin"] = ("<vehicleIdentificationNumber>([0-9A-Z]+)</vehicleIdentificationNumber>", 1, false, true),
        };
        
        public override Dictionary<string, object> ExtractData(DirectoryInfo targetDirectory, FileInfo fileInfo)
        {
            // get index.xml file in current folder or any parent folders
            DirectoryInfo currentDirectory = fileInfo.Directory;
            string filePath = null;
            // The file's own folder is always checked once, even when it is targetDirectory
            // itself. After that, only folders whose paths are longer than targetDirectory's are
            // tried. Example: with target C:\in and a file in C:\in\a\b, the loop checks
            // C:\in\a\b, then C:\in\a, then stops because C:\in is not longer.
            do
            {
                string indexFilePath = Path.Combine(currentDirectory.FullName, INDEX_METADATA_FILENAME);
                if (File.Exists(indexFilePath))
                {
                    filePath = indexFilePath;
                    break;
                }
                currentDirectory = currentDirectory.Parent;
            } while (currentDirectory != null && currentDirectory.FullName.Length > targetDirectory.FullName.Length);

            if (filePath == null)
            {
                Debug.WriteLine(
                    $"IxvivanAirDataExtractor: no metadata index.xml file found for file {fileInfo.FullName}");
                return null;
            }

            // The whole file is read into one string so that each pattern can match across line
            // breaks.
            using var r = new StreamReader(filePath);
            var allLines = r.ReadToEnd();
            var result = new Dictionary<string, object>();
            foreach (var fieldDefinition in FIELD_DEFINITIONS)
            {
                var match = Regex.Match(allLines, fieldDefinition.Value.regex);
                if (!match.Success)
                {
                    Debug.WriteLine(
                        $"IxvivanAirDataExtractor: no regex match for field {fieldDefinition.Key} for file {fileInfo.FullName}");
                    if (fieldDefinition.Value.required)
                    {
                        return null;
                    }

                    // Fields whose empty flag is false, such as the outlet and retailer number,
                    // are left out of the result rather than set to "".
                    if (fieldDefinition.Value.empty)
                    {
                        result[fieldDefinition.Key] = "";
                    }
                    continue;
                }

                if (match.Groups.Count <= fieldDefinition.Value.group)
                {
                    Debug.WriteLine(
                        $"IxvivanAirDataExtractor: no regex group match for field {fieldDefinition.Key} for file {fileInfo.FullName}");
                    if (fieldDefinition.Value.required)
                    {
                        return null;
                    }
                    // Here "" is stored whatever the field's empty flag says.
                    result[fieldDefinition.Key] = "";
                    continue;
                }
                
                result[fieldDefinition.Key] = match.Groups[fieldDefinition.Value.group].Value;
            }

            Debug.WriteLine($"IxvivanAirDataExtractor: Metadata for file {fileInfo.FullName}:\n{JsonConvert.SerializeObject(result)}");
            return result;
        }
    }
}

/*
 * Writes a Record tree as hand-built, indented XML, emitting UTF-8 bytes to a file or stream.
 * Serialize writes the XML declaration and passes the root to SerializeRecord. SerializeRecord
 * writes the element, an optional id attribute and one child per property through
 * SerializeKeyValuePair. A property whose value is a Record is treated as a collection and
 * recurses through SerializeRecords, one depth level per nesting. Every fragment goes through
 * Write, which indents two spaces per depth only when asked.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using PrinoVan.Service.DownloadServiceHelper.API.RecordTypes;
using PrinoVan.Service.DownloadServiceHelper.RecordTypes;

namespace PrinoVan.Service.DownloadServiceHelper
{
    /// <summary>
    /// XML serializer class for records.
    /// </summary>
    /// <remarks>
    /// <para> Serialize record objects to Xml format.</para>
    /// </remarks>
    public static class XmlSerializer
    {
        private const int IndentSize = 2;

        private const string XmlHeader = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";

        /// <summary>
        /// Serializes a Record to a file.
        /// </summary>
        /// <param name="record">The record to serialize.</param>
        /// <param name="file">The path of the file to write.</param>
        /// <param name="model">The name of the root element.</param>
        public static void Serialize(Record record, string file, string model)
        {
            // FileMode.Create truncates an existing file; FileShare.ReadWrite lets other handles
            // open it during writing.
            using (var stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                Serialize(record, stream, model);
            }
        }

        /// <summary>
        /// Serializes a Record to a stream.
        /// </summary>
        /// <param name="record">The record to serialize.</param>
        /// <param name="stream">The stream to write to.</param>
        /// <param name="model">The name of the root element.</param>
        public static void Serialize(Record record, Stream stream, string model)
        {
            // The declaration has no trailing newline, so the root's opening tag follows on the
            // same line.
            Write(stream, XmlSerializer.XmlHeader, 0);
            SerializeRecord(record, stream, 0, model);
        }

        private static void SerializeRecord(Record record, Stream stream, int depth, string name)
        {
            Write(stream, "<" + name, depth);

            // The id attribute is written only for a non-negative Id whose display name does not
            // already contain id=". Example: Id 5, name order, depth 1 gives two spaces, then
            // <order id="5">.
            if (record.Id >= 0 && !record.DisplayName.Contains("id=\""))
                Write(stream, string.Format(" id=\"{0}\">\n", record.Id), depth, false);
            else
            {
                Write(stream, ">\n", depth, false);
            }

            foreach (var pair in record.Properties)
            {
                SerializeKeyValuePair(pair, stream, depth + 1);
            }

            // No newline follows the closing tag here; SerializeRecords adds one after each item.
            Write(stream, "</" + name + ">", depth);
        }

        private static void SerializeKeyValuePair(KeyValuePair<string, object> pair, Stream stream, int depth)
        {
            Write(stream, "<" + pair.Key, depth);

            bool checkDepth;
            // A many-to-one value becomes an id attribute plus its escaped display name on the
            // same line. Depth 0 suppresses indentation.
            if (pair.Value is Many2OneField m2O)
            {
                checkDepth = false;
                Write(stream, $" id=\"{m2O.Id}\">{Escape(m2O.DisplayName)}", 0);
            }
            else if (pair.Value is Record innerRecords)
            {
                SerializeRecords(innerRecords, pair, out checkDepth, stream, depth);
            }
            else
            {
                checkDepth = false;
                Write(stream, ">" + Escape(pair.Value?.ToString()), depth, false);
            }

            // The closing tag is indented only after a non-empty collection, whose children sit on
            // their own lines. Scalars keep the opening and closing tags on one line.
            Write(stream, "</" + pair.Key + ">\n", depth, checkDepth);
        }

        /// <summary>
        /// Every property value of the container must be a Record, or the cast throws. Each one is
        /// written as an element named after the container's DisplayName. An empty container gives
        /// &lt;key&gt;&lt;/key&gt;.
        /// </summary>
        private static void SerializeRecords(Record innerRecords, KeyValuePair<string, object> pair, out bool checkDepth, Stream stream, int depth)
        {
            if (innerRecords.Properties.Count == 0)
            {
                checkDepth = false;
                Write(stream, ">", depth, false);
            }
            else
            {
                checkDepth = true;
                Write(stream, ">\n", depth, false);

                foreach (var kvp in innerRecords.Properties)
                {
                    var rec = (Record)kvp.Value;
                    XmlSerializer.SerializeRecord(rec, stream, depth + 1, innerRecords.DisplayName);
                    Write(stream, "\n", depth, false);
                }
            }
        }

        private static void Write(Stream stream, string s, int depth, bool checkDepth = true)
        {

            var line = GetIndentation(depth, checkDepth) + s;
            var bytes = Encoding.UTF8.GetBytes(line);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string GetIndentation(int depth, bool checkDepth)
        {
            if (depth == 0 || !checkDepth)
            {
                return string.Empty;
            }
            return new string(' ', XmlSerializer.IndentSize * depth);
        }

        private static string Escape(string s)
        {
            // Ampersands are replaced first so the & in entities added by the later replacements
            // is not escaped twice. Null stays null and concatenates as nothing.
            return s?.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&apos;")
                   .Replace("\"", "&quot;");
        }
    }
}

/*
 * JSON shape of the server's configuration list: a version string and one entry per file with its
 * id, name, size, modification time, hash and download URL, mapped from lowercase property names.
 */
using Newtonsoft.Json;
using System;

namespace PrinoVan.Service.ConfigurationDownloader.Model
{
    public class ClientConfiguration
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("files")]
        public ClientConfigurationFile[] Files { get; set; }
    }

    public class ClientConfigurationFile
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("size")]
        public int Size { get; set; }

        /// <summary>
        /// Converted to UTC by the downloader's serializer settings.
        /// </summary>
        [JsonProperty("modified")]
        public DateTime Modified { get; set; }

        [JsonProperty("hash")]
        public string Hash { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }
}

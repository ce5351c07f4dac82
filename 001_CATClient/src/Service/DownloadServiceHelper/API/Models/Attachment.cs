/*
 * Read-only description of a stored attachment. The constructor treats the server timestamps as
 * UTC and stores them converted to the machine's local time.
 */
using Newtonsoft.Json;
using System;

namespace PrinoVan.Service.DownloadServiceHelper.API.Models
{
    public class Attachment
    {
        public long Id { get; }

        public string Name { get; }

        [JsonProperty("create_date")]
        public DateTime CreateDate { get; }

        [JsonProperty("write_date")]
        public DateTime WriteDate { get; }

        [JsonProperty("res_name")]
        public string ResName { get; }

        [JsonProperty("res_id")]
        public int ResId { get; }

        [JsonProperty("file_size")]
        public long FileSize { get; }

        public Attachment(long id, string name, DateTime createDate, DateTime writeDate, string resName, int resId, long fileSize)
        {
            Id = id;
            Name = name;
            // SpecifyKind relabels the value as UTC without shifting it, and ToLocalTime then
            // shifts it; for example, 10:00 becomes 12:00 on a UTC+2 machine.
            CreateDate = DateTime.SpecifyKind(createDate, DateTimeKind.Utc).ToLocalTime();
            WriteDate = DateTime.SpecifyKind(writeDate, DateTimeKind.Utc).ToLocalTime();
            ResName = resName;
            ResId = resId;
            FileSize = fileSize;
        }
    }
}

/*
 * Logs in to a JSON-RPC server, fetches the records of one configured model whose write_date lies
 * in a bounded window, downloads their attachments into a BasePath/year/month/folder tree and can
 * save each record as XML. DownloadDataAndAttachments drives this: make sure a session cookie
 * exists, compute the window, fetch the field list and records, fetch attachment metadata, then
 * download each file. Every network call goes through IoC.AttachmentDownloaderClient with the
 * setting's HttpsUrl and the Cookie that Login stores on the setting. The returned upper bound is
 * what the caller keeps as the next CurrentOldest, so repeated calls step forward at most ten days
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PrinoVan.IoCHelper;
using PrinoVan.IoCHelper.Interfaces;
using PrinoVan.Model;
using PrinoVan.Service.DownloadServiceHelper.API.JsonRpc;
using PrinoVan.Service.DownloadServiceHelper.API.Models;
using PrinoVan.Service.DownloadServiceHelper.API.RecordTypes;
using Newtonsoft.Json.Linq;
using Attachment = PrinoVan.Service.DownloadServiceHelper.API.Models.Attachment;

namespace PrinoVan.Service.DownloadServiceHelper.API
{
    public static class Connector
    {
        private const string ReplaceChar = "_";

        internal const string LoginUrlParams = "web/session/authenticate";
        internal const string CallMethodUrlParams = "web/dataset/call_kw";
        internal const string GetAttachmentFileUrlParams = "web/content";
        /// <summary>
        /// Width of the window from CurrentOldest to the next upper bound.
        /// </summary>
        private static readonly TimeSpan DifferenceLastNextDateTime = TimeSpan.FromDays(10);

        /// <summary>
        /// Characters the platform rejects in file names; each is replaced with ReplaceChar.
        /// </summary>
        private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();

        public static async Task<DateTime> DownloadDataAndAttachments(DownloadSetting downloadSetting,
            CancellationToken cancellationToken)
        {
            // Logs in only when no cookie is held; a cookie is cleared elsewhere when the server
            // reports an expired session.
            if (downloadSetting.Cookie == null)
            {
                Debug.WriteLine("Logging in as " + downloadSetting.Username);
                await Login(downloadSetting);
            }

            if (downloadSetting.CurrentOldest < downloadSetting.DownloadOldest)
                downloadSetting.CurrentOldest = downloadSetting.DownloadOldest.ToUniversalTime();

            var minDateTime = downloadSetting.CurrentOldest.ToUniversalTime();
            // The upper bound is the earlier of now minus ArchiveAfterTimeSpan and CurrentOldest
            // plus ten days. With a 30-day archive span and CurrentOldest 60 days ago, the result
            // is 50 days ago; with CurrentOldest 25 days ago, now minus 30 days is below the
            // minimum. The ten days are added in local time, so across a daylight saving change
            // the UTC gap differs by the offset change.
            var maxDateTime = new DateTime(
                Math.Min(
                    (DateTime.UtcNow - downloadSetting.ArchiveAfterTimeSpan).Ticks,
                    (downloadSetting.CurrentOldest.ToLocalTime() + DifferenceLastNextDateTime).ToUniversalTime().Ticks),
                DateTimeKind.Utc);

            if (minDateTime > maxDateTime)
            {
                Debug.WriteLine($"Minimum greater than maximum. Min: {minDateTime}; Max: {maxDateTime}");
                // Nothing is fetched, and the returned value is earlier than CurrentOldest.
                return maxDateTime;
            }

            var records = await GetRecords(downloadSetting, maxDateTime, minDateTime, cancellationToken);

            if (records.Length == 0)
            {
                Debug.WriteLine("No records found in the time span");
                // Returning the upper bound still moves the caller past an empty window.
                return maxDateTime;
            }

            var attachments = await GetAttachments(records, downloadSetting, cancellationToken);

            for (var i = 0; i < attachments.Length; i++)
            {
                // Failures on one attachment are logged and skipped so the rest still download;
                // cancellation is excluded from the catch and propagates.
                cancellationToken.ThrowIfCancellationRequested();
                // First() finds a record because the attachments were queried by res_id in these
                // records' ids.
                var writeDate = records.First(x => x.Id == attachments[i].ResId).WriteDate;
                try
                {
                    await DownloadAndSaveAttachment(attachments[i], writeDate, downloadSetting, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Debug.WriteLine($"Exception caught when trying to download attachment (id: {attachments[i].Id}):\n" +
                                $"{ex}");
                }
            }

            if (downloadSetting.SaveModelData) SaveModelData(downloadSetting, records);

            return maxDateTime;
        }

        /// <summary>
        /// Wrong credentials give false through throwOnException false; a network failure whose
        /// inner exception is a WebException also gives false; other exceptions propagate.
        /// </summary>
        public static async Task<bool> TryLogin(DownloadSetting downloadSetting)
        {
            try
            {
                return await Login(downloadSetting, false);
            }
            catch (HttpRequestException ex) when (ex.InnerException is System.Net.WebException)
            {
                return false;
            }
        }

        internal static async Task<bool> Login(DownloadSetting downloadSetting, bool throwOnException = true)
        {
            var request = new JsonRpcRequest(LoginUrlParams, "call",
                new
                {
                    db = downloadSetting.ServerDB,
                    login = downloadSetting.Username,
                    password = downloadSetting.Password
                });
            var response = await IoC.AttachmentDownloaderClient.Send<object>(request, downloadSetting.HttpsUrl,
                throwOnException: throwOnException);

            // The pattern also treats a null response, from an unusable url, as a failed login.
            if (response is {IsError: false})
            {
                downloadSetting.Cookie = response.Cookie;
                return true;
            }

            return false;
        }

        internal static async Task<bool> DoesModelExist(DownloadSetting downloadSetting)
        {
            if (downloadSetting.Cookie == null) return false;

            var request = new SearchReadRequest("ir.model", new[] {new[] {"model", "=", downloadSetting.Model}},
                new[] {"id"});
            var response = await IoC.AttachmentDownloaderClient.Send<object[]>(request,
                downloadSetting.HttpsUrl, downloadSetting.Cookie, throwOnException: false);
            // True only when the search finds at least one id for the model name.
            return !response.IsError && response.Result.Length != 0;
        }

        private static async Task<Record[]> GetRecords(DownloadSetting downloadSetting, DateTime maxDateTime,
            DateTime minDateTime, CancellationToken cancellationToken)
        {
            Debug.WriteLine($"Getting model data (min: {minDateTime} (UTC); max: {maxDateTime} (UTC))");
            // The field list decides which columns are requested and is pruned when the server
            // rejects a field.
            var fields = await GetFields(downloadSetting, null, cancellationToken);

            // The lower bound is exclusive and the upper inclusive, so consecutive windows sharing
            // a boundary do not fetch a record twice; seconds are dropped by the minute format.
            // Without SaveModelData only four columns are requested.
            var response = await IoC.AttachmentDownloaderClient.SendAndRemoveInvalidField<JArray>(
                () => new SearchReadRequest(downloadSetting.Model,
                    new object[]
                    {
                        new[] {"write_date", "<=", maxDateTime.ToString("yyyy-MM-dd HH:mm")},
                        new[] {"write_date", ">", minDateTime.ToString("yyyy-MM-dd HH:mm")}
                    },
                    downloadSetting.SaveModelData
                        ? fields.Select(x => x.Name).ToArray()
                        : new[] {"id", "create_date", "write_date", "display_name"}),
                fields, "'", "'", downloadSetting.HttpsUrl, downloadSetting.Cookie, cancellationToken);

            return response == null
                ? Array.Empty<Record>()
                : await Record.Construct((JArray)response, fields, downloadSetting, cancellationToken);
        }

        public static async Task<List<Field>> GetFields(DownloadSetting downloadSetting, string modelOverride,
            CancellationToken cancellationToken)
        {
            var modelId = await GetModelId(downloadSetting, modelOverride, cancellationToken);

            // The domain is in prefix notation: "&" joins the next two terms, the first being "|"
            // over store=true and name=display_name, so it selects fields of this model that are
            // stored or named display_name.
            var request = new SearchReadRequest("ir.model.fields", new object[]
            {
                "&", "|",
                new object[] { "store", "=", true },
                new object[] { "name", "=", "display_name" },
                new object[] { "model_id", "=", modelId }
            }, new[] { "name", "ttype", "relation" });

            return (await IoC.AttachmentDownloaderClient.Send<List<Field>>(request, downloadSetting.HttpsUrl,
                downloadSetting.Cookie, cancellationToken)).Result;
        }

        private static async Task<int> GetModelId(DownloadSetting downloadSetting, string modelOverride,
            CancellationToken cancellationToken)
        {
            var request = new SearchReadRequest("ir.model",
                new object[] {new[] {"model", "=", modelOverride ?? downloadSetting.Model}}, new[] {"id"});
            // Single() throws unless exactly one model matches the name.
            return ((await IoC.AttachmentDownloaderClient.Send<JArray>(request, downloadSetting.HttpsUrl,
                downloadSetting.Cookie, cancellationToken)).Result).Select(x => x["id"].Value<int>()).Single();
        }

        private static async Task<Attachment[]> GetAttachments(Record[] objects, DownloadSetting downloadSetting,
            CancellationToken cancellationToken)
        {
            if (objects.Length == 0) return Array.Empty<Attachment>();

            // Restricted to attachments linked to both these record ids and the configured model.
            var request = new SearchReadRequest("ir.attachment", new object[]
            {
                new object[] {"res_id", "in", objects.Select(x => x.Id).ToArray()},
                new[] {"res_model", "=", downloadSetting.Model}
            }, new[] {"id", "name", "create_date", "write_date", "res_name", "file_size", "res_id"});

            Debug.WriteLine("Getting attachment infos");
            return (Attachment[])await IoC.AttachmentDownloaderClient.Send<Attachment[]>(request,
                downloadSetting.HttpsUrl, downloadSetting.Cookie, cancellationToken);
        }

        internal static async Task DownloadAndSaveAttachment(Attachment attachment, DateTime writeDate,
            DownloadSetting downloadSetting, CancellationToken cancellationToken)
        {
            // Resolves to BasePath/year/month/ResName/Name, creating the folders on the way.
            var path = GetPathAndCreateDirectories(downloadSetting, attachment.ResName, writeDate, attachment.Name);

            // A file with the same size is treated as already downloaded, even if its content
            // differs.
            if (File.Exists(path) && attachment.FileSize == new FileInfo(path).Length)
            {
                Debug.WriteLine($"Skipping attachment, already downloaded (id: {attachment.Id}, name: {attachment.Name})");
                return;
            }

            var (successful, stream, responseMessage) = await IoC.AttachmentDownloaderClient.TryGetStream(
                downloadSetting.HttpsUrl, GetAttachmentFileUrlParams, attachment.Id);

            // Both are disposed whatever the outcome; on failure stream is null and the attachment
            // is silently skipped.
            using (responseMessage)
            using (stream)
            if (successful)
            {
                using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None,
                    4096, true))
                {
                    Debug.WriteLine($"Downloading attachment (id: {attachment.Id}, name: {attachment.Name})");
                    await stream.CopyToAsync(fileStream, 81920, cancellationToken);
                }

                // Set after the file stream is closed so the copy does not overwrite the
                // timestamps.
                File.SetCreationTime(path, attachment.CreateDate);
                File.SetLastWriteTime(path, attachment.WriteDate);
            }
        }

        private static string GetPathAndCreateDirectories(DownloadSetting downloadSetting, string folderName,
            DateTime writeDate, string name)
        {
            folderName = ReplaceIllegalChars(folderName, writeDate);

            // Example: a writeDate in March gives BasePath/<year>/03/<folder>; Trim applies to the
            // whole path, not to each part.
            var saveFolder = Path.Combine(downloadSetting.BasePath, writeDate.Year.ToString(),
                writeDate.Month.ToString("00"), folderName).Trim();

            Directory.CreateDirectory(saveFolder);

            return Path.Combine(saveFolder, ReplaceIllegalChars(name, writeDate));
        }

        private static string ReplaceIllegalChars(string path, DateTime writeDate)
        {
            // Splits on every invalid character and rejoins with "_", so "a/b:c" becomes "a_b_c"
            // where '/' and ':' are invalid; an empty result falls back to the day of the month.
            path = string.Join(ReplaceChar, path.Split(InvalidFileNameChars));
            return string.IsNullOrEmpty(path) ? writeDate.Day.ToString() : path;
        }

        internal static void SaveModelData(DownloadSetting downloadSetting, Record[] records)
        {
            for (var i = 0; i < records.Length; i++)
            {
                var r = records[i];
                // Records with the same display name written in the same month map to the same
                // file, so the last one saved wins.
                var path = GetPathAndCreateDirectories(downloadSetting, r.DisplayName, r.WriteDate, r.DisplayName) +
                           ".xml";
                Debug.WriteLine($"Saving model data in {path}");
                XmlSerializer.Serialize(r, path, downloadSetting.Model);
                File.SetLastWriteTime(path, r.WriteDate);
                File.SetCreationTime(path, r.CreateDate);
            }
        }

        internal static async Task<Models.Model[]> GetModels(DownloadSetting downloadSetting)
        {
            if (downloadSetting.Cookie == null) return Array.Empty<Models.Model>();

            var request = new SearchReadRequest("ir.model", null, new[] {"id", "name", "model"});
            var response = await IoC.AttachmentDownloaderClient.Send<Models.Model[]>(request,
                downloadSetting.HttpsUrl, downloadSetting.Cookie, throwOnException: false);

            // Any failure, including a null response, yields an empty list rather than an
            // exception.
            return response is not { IsError: false } ? Array.Empty<Models.Model>() : response.Result;
        }
    }
}

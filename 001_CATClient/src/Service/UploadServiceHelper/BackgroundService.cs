/*
 * Uploads files from each configured source folder and then archives them. Start runs a loop that
 * scans every minute until Stop; RunOnce does a single pass. Each pass in DoUpload scans each
 * matching upload setting on its own task, and HandleFile handles each file: it filters the file,
 * waits until it can be read, calls ProcessFile to extract data and post it, then moves the file
 * or marks it as done. Settings whose DataExtractor is "NONE" also get FileSystemWatchers that
 * handle new files at once through Watcher_Created. Static state is the loop's cancellation
 * source, a set of source paths being scanned and the watcher dictionary; the set and the
 * dictionary are each locked on themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PrinoVan.DataExtractor;
using PrinoVan.Model;
using PrinoVan.Service.UploadServiceHelper.Results;
using PrinoVan.Utils;
using Microsoft.AppCenter.Crashes;
using Polly;

namespace PrinoVan.Service.UploadServiceHelper
{
	public static class BackgroundService
	{
		/// <summary>
		/// Non-null only while the Start loop is alive; the loop's finally block sets it back to
		/// null, and Start refuses to run a second loop while it is set.
		/// </summary>
		private static CancellationTokenSource cts;
		/// <summary>
		/// The loop task created by Start, which Stop awaits after cancelling.
		/// </summary>
		private static Task task;

		public static bool IsRunning => cts != null;

		internal static async Task<FileProcessResult> ProcessFile(DirectoryInfo di, FileInfo fi, Uri uri, DataExtractor.DataExtractor de)
		{
			// An extractor of null means no extraction, so data stays null and the file is
			// uploaded without extra fields; a non-null extractor that returns null means the file
			// is not ready yet, so it is neither uploaded nor moved.
			System.Diagnostics.Debug.WriteLine("Extracting data for: " + fi.FullName);
			// Extract data
			var data = de?.ExtractData(di, fi);
			if (de != null && data == null)
			{
				System.Diagnostics.Debug.WriteLine("Data extraction not complete, not uploading, not moving: " + fi.FullName + " ");
				return new FileProcessResult(false, false);
			}

			System.Diagnostics.Debug.WriteLine("Uploading: " + fi.FullName);
			System.Uri resultUri;
			try
			{
				resultUri = await UploadService.UploadFile(fi.FullName, uri, data);
			}
			catch (Exception ex)
			{

				// Cancellation returns (false, false), so only this file is skipped; any other
				// failure returns (false, true), which callers read through
				// StopUploadOfThisConfiguration.
				if (ex is OperationCanceledException)
				{
					System.Diagnostics.Debug.WriteLine($@"{nameof(OperationCanceledException)} thrown. Will skip this directory
{ex}");
					return new FileProcessResult(false, false);
				}
				else
				{
					System.Diagnostics.Debug.WriteLine($@"Exception caught. Will stop using this upload configuration for the rest of this loop execution:
{ex}");
					return new FileProcessResult(false, true);
				}
			}

			// Uploaded
			if (resultUri != null && Regex.IsMatch(resultUri.ToString(), UploadService.URL_PATTERN_DONE))
			{
				// Moved already on the upload side, no need to move it here
				System.Diagnostics.Debug.WriteLine("Upload done: " + fi.FullName);
			}
			else
			{
				// File moved, reupload not allowed
				System.Diagnostics.Debug.WriteLine($"Error Uploading: {fi.FullName}, {resultUri}");
				// Success and failure both return the same result after an upload attempt, so the
				// failure is only logged and reported to App Center.
				Crashes.TrackError(new Exception($"Error Uploading: {fi.FullName}, {resultUri}"));
			}
			return new FileProcessResult(true, false);
		}

		/// <summary>
		/// Source paths that currently have a scan task, shared across overlapping DoUpload calls
		/// from the loop and RunOnce, so that one folder is never scanned twice at once.
		/// </summary>
		private static HashSet<string> CurrentlyRunningUploadsSourcePaths { get; } = new HashSet<string>();

		private static async Task DoUpload(bool isService, CancellationToken ct)
		{
			// Only settings whose UseService equals isService are used, taken as a snapshot list
			// so that later changes to the settings collection do not affect this pass.
			var uploadSettings = Setting<UploadSetting>.Instances.Items.ToList().Where(s => s.UseService == isService).ToList();
			if (uploadSettings.Count > 0)
			{
				System.Diagnostics.Debug.WriteLine($@"Found {uploadSettings.Count} UploadSettings");
				var tasks = new List<Task>();

				lock (CurrentlyRunningUploadsSourcePaths)
				{
					System.Diagnostics.Debug.WriteLine($@"Currently running {CurrentlyRunningUploadsSourcePaths.Count} upload Tasks");
				}

				for (var i = 0; i < uploadSettings.Count; i++)
				{
					var uploadSetting = uploadSettings[i];

					// Skip upload if already running
					lock (CurrentlyRunningUploadsSourcePaths)
					{
						// Add returns false when the path is already in the set, for example when
						// two settings share a SourcePath or an earlier pass is still busy with
						// it.
						if (!CurrentlyRunningUploadsSourcePaths.Add(uploadSetting.SourcePath))
						{
							System.Diagnostics.Debug.WriteLine(@"Already running uploadSetting with Source Path """ + uploadSetting.SourcePath + @""". Skipping");
							continue;
						}
					}

					// Scan and upload different upload settings in different tasks:
					tasks.Add(Task.Run(async () =>
					{
						try
						{
							var debugMessage = @"Created new thread to handle upload setting. Source Path: " + uploadSetting.SourcePath;
							if (uploadSetting.UseTimestampToFindNewFiles)
							{
								debugMessage += $@" LastUploadTimestamp (UTC): {uploadSetting.LastUploadTimestamp}";
							}
							System.Diagnostics.Debug.WriteLine(debugMessage);

							var uri = UploadService.GetOdooUri(uploadSetting.InterfaceToken, UploadService.URL_POSTFIX_UPLOAD);
							var dataExtractor = string.IsNullOrEmpty(uploadSetting.DataExtractor) ? null : DataExtractorFactory.GetDataExtractor(uploadSetting.DataExtractor);
							// The scan service calls ProcessFile for each file it finds, with the
							// URI and extractor built once per setting and shared by all files of
							// this pass.
							var fss = DataExtractorFactory.GetScanMoveService(uploadSetting, async (di, fi) => await ProcessFile(di, fi, uri, dataExtractor));

							var scanResult = await fss.Run(ct);

							// Fully stop using this UploadConfiguration if error occurred while uploading
							if (scanResult.StopUploadOfThisConfiguration)
							{
								// The watcher is disposed and removed so that it stops raising
								// events; a later RefreshFileSystemWatchers from Start or RunOnce
								// can create it again, because CreateNewFileSystemWatchers only
								// skips settings that are already in the dictionary.
								lock (FileSystemWatchers)
								{
									if (FileSystemWatchers.TryGetValue(uploadSetting, out var watcher))
									{
										watcher.Dispose();
										FileSystemWatchers.Remove(uploadSetting);
										System.Diagnostics.Debug.WriteLine(@"Removed FileSystemWatcher for upload setting """ + uploadSetting.SourcePath + @"""");
									}
								}
							}
						}
						finally
						{
							// Runs even if the scan throws, so the path is always released and the
							// next pass can scan it again.
							lock (CurrentlyRunningUploadsSourcePaths)
							{
								if (CurrentlyRunningUploadsSourcePaths.Remove(uploadSetting.SourcePath))
								{
									System.Diagnostics.Debug.WriteLine(@"Upload setting with Source Path """ + uploadSetting.SourcePath + @""" removed from currently running");
								}
								else
								{
									System.Diagnostics.Debug.WriteLine(@"Upload setting with Source Path """ + uploadSetting.SourcePath + @""" not found when trying to remove from currently running");
								}
							}
						}
					}));
				}
				// If any task faults, WhenAll rethrows; inside the Start loop that ends the loop,
				// whose finally block then clears cts.
				await Task.WhenAll(tasks);
			}
			else
			{
				System.Diagnostics.Debug.WriteLine("No UploadSettings, sleeping.");
			}
		}

		/// <summary>
		/// Watchers keyed by their upload setting; every read and write locks the dictionary,
		/// because watcher events arrive on other threads.
		/// </summary>
		private static Dictionary<UploadSetting, FileSystemWatcher> FileSystemWatchers { get; } = new Dictionary<UploadSetting, FileSystemWatcher>();

		public static async Task RunOnce(bool isService)
		{
			// This token is never cancelled, so a single pass runs to completion.
			var dummyCts = new CancellationTokenSource();

			// To pick up new UploadSettings
			RefreshFileSystemWatchers(isService);

			await DoUpload(isService, dummyCts.Token);
		}

		public static void Start(bool isService)
		{
			System.Diagnostics.Debug.WriteLine(@"Starting background service");
			if (cts != null)
			{
				System.Diagnostics.Debug.WriteLine(@"Background service already running");
				return;
			}

			// In non-service mode, when no non-service settings exist, nothing is started and cts
			// stays null.
			if (!isService && Setting<UploadSetting>.Instances.Items.ToList().Count(s => !s.UseService) == 0)
			{
				System.Diagnostics.Debug.WriteLine(@"No UploadSetting found, not starting background service");
				return;
			}

			// To pick up new UploadSettings
			RefreshFileSystemWatchers(isService);

			cts = new CancellationTokenSource();
			task = Task.Run(async () =>
			{
				try
				{
					while (cts != null && !cts.Token.IsCancellationRequested)
					{
						await DoUpload(isService, cts.Token);
						// A one-minute wait between passes; when Stop cancels during the wait, the
						// exception is swallowed and the while condition ends the loop.
						try { await Task.Delay(new TimeSpan(0, 1, 0), cts.Token); }
						catch (TaskCanceledException) { }
					}
				}
				finally
				{
					if (cts != null)
					{
						// Marks the token as cancelled so that any work still holding it stops,
						// then clears cts so that IsRunning is false and Start can run again.
						if (!cts.IsCancellationRequested) cts.Cancel();
						cts = null;
					}
				}
				System.Diagnostics.Debug.WriteLine(@"Background service finished");
			});
		}

		public static async Task Stop()
		{
			System.Diagnostics.Debug.WriteLine(@"Stopping background service");
			// Watchers are disposed below whether or not the loop was running.
			if (cts != null && task != null)
			{
				if (!cts.IsCancellationRequested)
				{
					System.Diagnostics.Debug.WriteLine(@"Cancelling background service tasks");
					cts.Cancel();
				}
				System.Diagnostics.Debug.WriteLine(@"Stopping background service");
				await task;
				System.Diagnostics.Debug.WriteLine(@"Background service stopped");
			}
			else
			{
				System.Diagnostics.Debug.WriteLine(@"Background service not running");
			}
			System.Diagnostics.Debug.WriteLine(@"Disposing FileSystemWatchers");
			lock (FileSystemWatchers)
			{
				foreach (var kvp in FileSystemWatchers)
				{
					kvp.Value.Dispose();
				}
				FileSystemWatchers.Clear();
			}
		}

		public static void Restart(bool isService)
		{
			Task.Run(async () =>
			{
				// Stop is awaited fully before Start, so Start sees a null cts and does not return
				// early.
				await Stop();
				Start(isService);
			}).ConfigureAwait(false);
		}

		private static bool TryCreateFileSystemWatcher(UploadSetting uploadSetting, out FileSystemWatcher fileSystemWatcher)
		{
			// Watchers are only made for settings without data extraction whose source folder
			// exists; otherwise the out value is null.
			if (uploadSetting.DataExtractor != "NONE" || !Directory.Exists(uploadSetting.SourcePath))
			{
				fileSystemWatcher = null;
				return false;
			}

			System.Diagnostics.Debug.WriteLine("Starting FileSystemWatcher for path: " + uploadSetting.SourcePath);

			// WindowsFilePattern filters by file name, and subfolders are watched too.
			fileSystemWatcher = new FileSystemWatcher(uploadSetting.SourcePath, uploadSetting.WindowsFilePattern)
			{
				IncludeSubdirectories = true,
				EnableRaisingEvents = true,
			};
			fileSystemWatcher.Created += Watcher_Created;
			fileSystemWatcher.Error += Watcher_Error;
			return true;
		}

		private static void Watcher_Error(object sender, ErrorEventArgs e)
		{
			System.Diagnostics.Debug.WriteLine(e.GetException());
		}

		// This method creates async task and is run every time a file is created in a watched directory.
		// Therefore, there is no need for the upload itself to be called from BackgroundService, because it is simply just slower.
		private static void Watcher_Created(object sender, FileSystemEventArgs e)
		{
			// The setting is found by the identity of the watcher; null means the watcher was
			// removed from the dictionary after the event was queued.
			var uploadSetting = GetUploadSettingFromFileSystemWatcher((FileSystemWatcher)sender);
			System.Diagnostics.Debug.WriteLine("File created: " + e.FullPath);
			if (uploadSetting == null)
			{
				// Event of a watcher that has been removed meanwhile
				return;
			}
			var relativeFilePath = e.FullPath.Substring(uploadSetting.SourcePath.Length);
			Task.Run(async () =>
			{
				// UploadDelay is in seconds, so 5 gives a 5000 ms wait before the file is touched,
				// giving the writer time to finish.
				await Task.Delay(uploadSetting.UploadDelay * 1000);

				var fileInfo = new FileInfo(e.FullPath);

				var result = await HandleFile(
					fileInfo,
					uploadSetting,
                    async (di, fi) =>
                    {
                        // The URI and extractor are built anew for each created file, because no
                        // scan pass supplies them here.
                        var uri = UploadService.GetOdooUri(uploadSetting.InterfaceToken, UploadService.URL_POSTFIX_UPLOAD);
                        var extractor = string.IsNullOrEmpty(uploadSetting.DataExtractor) ? null : DataExtractorFactory.GetDataExtractor(uploadSetting.DataExtractor);


                        return await ProcessFile(di, fi, uri, extractor);
                    },
					CancellationToken.None);
				if (result.IsFileAlreadyProcessed)
				{
					System.Diagnostics.Debug.WriteLine("File already processed: " + e.FullPath);
				}
				// Ignore result.StopUploadOfThisConfiguration because we are in a side thread
				// and there is not much point of a filesystemwatcher-created event handler to stop just because
				// the upload of a file failed once.
			}).ConfigureAwait(false);
		}

		public static async Task<FileHandleResult> HandleFile(FileInfo fileInfo, UploadSetting uploadSetting, Func<DirectoryInfo, FileInfo, Task<FileProcessResult>> processAction, CancellationToken ct)
		{
			string filePath = fileInfo.FullName;

			// The regex is tested against the full path, so "\.pdf$" accepts "C:\in\a.pdf"; an
			// empty pattern accepts every file.
			if (!string.IsNullOrEmpty(uploadSetting.FilePatternRegex) && !Regex.IsMatch(filePath, uploadSetting.FilePatternRegex))
			{
				return new FileHandleResult(false, false);
			}
			if (HasFileBeenProcessed(fileInfo, uploadSetting))
			{
				return new FileHandleResult(false, true);
			}
			// Polly retries an IOException from the readability check up to 10 more times, 10
			// seconds apart, and rethrows after the last try; Execute is synchronous, so this
			// thread blocks during the waits.
			Policy
				.Handle<IOException>()
				.WaitAndRetry(
					10,
					retryCount => new TimeSpan(0, 0, 10),
					(ex, timeSpan) => System.Diagnostics.Debug.WriteLine($@"Error accessing file: {ex}, sleeping: {timeSpan}")
				).Execute(
					cToken =>
					{
						cToken.ThrowIfCancellationRequested();
						CheckFileReadable(filePath, uploadSetting.DontMoveFiles);
					},
					ct
				);
			// File not being written, we can process it.

			System.Diagnostics.Debug.WriteLine($@"Processing file: {fileInfo.FullName} LastWriteTime: {fileInfo.LastWriteTime}");

			var result = await processAction.Invoke(new DirectoryInfo(uploadSetting.SourcePath), fileInfo);

			System.Diagnostics.Debug.WriteLine("Done processing " + fileInfo.FullName);

			if (result.StopUploadOfThisConfiguration)
			{
				// Abort uploading of this configuration if unrecoverable error
				return new FileHandleResult(true, false);
			}
			// A file that was not uploaded stays where it is, so the next scan finds it again.
			if (!result.ShouldMove)
			{
				return new FileHandleResult(false, false);
			}
			if (uploadSetting.DontMoveFiles)
			{
				// With DontMoveFiles set, clearing the Archive flag is how HasFileBeenProcessed
				// later recognises the file; in timestamp mode nothing on the file changes.
				if (!uploadSetting.UseTimestampToFindNewFiles)
				{
					// Set file to non-archive
					fileInfo.SetIsArchive(false);
				}
				return new FileHandleResult(false, false);
			}

			MoveFile(filePath, uploadSetting.ProcessedTargetPath, uploadSetting.NestWithWriteTimestamp, out var actualDestinationPath);

			System.Diagnostics.Debug.WriteLine("Moved processed file " + filePath + " to " + actualDestinationPath);
			return new FileHandleResult(false, false);
		}


		/// <summary>
		/// Moved files leave the source folder, so when DontMoveFiles is false nothing counts as
		/// processed. In timestamp mode, with LastUploadTimestamp at 10:00 UTC, a file written at
		/// 09:59 counts as processed, and so does a file written less than a minute ago, which gets
		/// skipped until a later scan. Otherwise a file without the Archive flag counts as
		/// processed, because the flag is cleared after upload.
		/// </summary>
		public static bool HasFileBeenProcessed(FileInfo fileInfo, UploadSetting uploadSetting)
		{
			if (!uploadSetting.DontMoveFiles)
			{
				return false;
			}

			if (uploadSetting.UseTimestampToFindNewFiles)
			{
				var lastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
				return lastWriteTimeUtc <= uploadSetting.LastUploadTimestamp || lastWriteTimeUtc >= DateTime.UtcNow.AddMinutes(-1);
			}
			else
			{
				return !fileInfo.Attributes.HasFlag(FileAttributes.Archive);
			}
		}

		/// <summary>
		/// Takes its arguments in a different order from the main overload and drops the resulting
		/// path.
		/// </summary>
		public static void MoveFile(string sourceFileName, bool nestWithWriteTimestamp, string processedTargetPath)
		{
			MoveFile(sourceFileName, processedTargetPath, nestWithWriteTimestamp, out var _);
		}

		public static void MoveFile(string sourceFileName, string processedTargetPath, bool nestWithWriteTimestamp, out string actualDestinationPath)
		{
			// With nesting, the folder is chosen from the file's last write time, so a file last
			// written in March goes to <target>\<year>\03\<name>.
			var pathDestinationFileName = nestWithWriteTimestamp
				? GetPathNestedWithTimestamp(File.GetLastWriteTime(sourceFileName), sourceFileName, processedTargetPath)
				: Path.Combine(processedTargetPath, Path.GetFileName(sourceFileName));
			// Get an available filename
			actualDestinationPath = MiscUtils.GetFileNameWithCounter(pathDestinationFileName);
			// Move with new name
			MoveFileWithoutNewPath(sourceFileName, actualDestinationPath);
		}

		/// <summary>
		/// File.Move fails when the destination exists, so any existing file there is deleted first
		/// and overwritten.
		/// </summary>
		private static void MoveFileWithoutNewPath(string sourceFileName, string actualDestinationPath)
		{
			if (File.Exists(actualDestinationPath))
			{
				File.Delete(actualDestinationPath);
			}

			// Move with new name
			File.Move(sourceFileName, actualDestinationPath);
		}

		private static string GetPathNestedWithTimestamp(DateTime dateTime, string sourceName, string processedPath)
		{
			var yearPath = Path.Combine(processedPath, dateTime.Year.ToString());
			var monthYearPath = Path.Combine(yearPath, dateTime.Month.ToString("00"));
			// Creates the year and month folders if they are missing; the month is always two
			// digits.
			Directory.CreateDirectory(monthYearPath);
			return Path.Combine(monthYearPath, Path.GetFileName(sourceName));
		}

		public static void MoveDirectory(string source, string target, bool nestWithWriteTimestamp)
		{
			// Trailing backslashes and spaces are trimmed so that the plain string Replace below
			// matches the folder prefix of every enumerated path.
			var sourcePath = source.TrimEnd('\\', ' ');
			var targetPath = target.TrimEnd('\\', ' ');
			// Only folders that contain files are enumerated, so empty subfolders are not
			// recreated at the target; Directory.Delete then removes them along with the source.
			var filesByFolder = Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories).GroupBy(Path.GetDirectoryName);
			// Only use timestamp for the root directory
			var destinationPath = nestWithWriteTimestamp
				? GetPathNestedWithTimestamp(Directory.GetLastWriteTime(source), source, Path.GetDirectoryName(targetPath))
				: targetPath;
			var actualDestinationPath = MiscUtils.GetDirectoryNameWithCounter(destinationPath);
			foreach (var folder in filesByFolder)
			{
				// Each file's folder path is moved over by swapping the source prefix for the
				// destination, so C:\in\job\sub becomes <destination>\sub.
				var targetFolder = folder.Key.Replace(sourcePath, actualDestinationPath);
				Directory.CreateDirectory(targetFolder);
				foreach (var file in folder)
				{
					var targetFileName = Path.Combine(targetFolder, Path.GetFileName(file));
					MoveFileWithoutNewPath(file, targetFileName);
				}
			}

			// Cleanup
			Directory.Delete(source, true);
		}

		/// <summary>
		/// A linear search by reference, done under the same lock that guards every change to the
		/// dictionary.
		/// </summary>
		private static UploadSetting GetUploadSettingFromFileSystemWatcher(FileSystemWatcher fileSystemWatcher)
		{
			lock (FileSystemWatchers)
			{
				foreach (var kvp in FileSystemWatchers)
				{
					if (kvp.Value == fileSystemWatcher)
					{
						return kvp.Key;
					}
				}
			}
			return null;
		}

		public static void RefreshFileSystemWatchers(bool isService)
		{
			System.Diagnostics.Debug.WriteLine(@"Refreshing FileSystemWatchers");
			// Both steps hold the lock together, so no watcher event sees a half-refreshed
			// dictionary.
			lock (FileSystemWatchers)
			{
				// Change existing FileSystemWatchers if SourcePath has changed, remove if necessary
				ChangeAndRemoveFileSystemWatchers();

				// Create FileSystemWatchers for new UploadSettings where DataExtractor is NONE
				CreateNewFileSystemWatchers(isService);
			}
		}

		private static void ChangeAndRemoveFileSystemWatchers()
		{
			// Removals are collected first and applied after the loop, because removing from a
			// Dictionary while enumerating it throws.
			var settingsToRemove = new List<UploadSetting>();
			foreach (var kvp in FileSystemWatchers)
			{
				if (!ChangeFileSystemWatcher(kvp.Key, kvp.Value))
				{
					kvp.Value.Dispose();
					settingsToRemove.Add(kvp.Key);
				}
			}

			foreach (var setting in settingsToRemove)
			{
				System.Diagnostics.Debug.WriteLine(@"Removing FileSystemWatcher for path """ + setting.SourcePath + @"""");
				FileSystemWatchers.Remove(setting);
			}
		}

		private static void CreateNewFileSystemWatchers(bool isService)
		{
			foreach (var uploadSetting in Setting<UploadSetting>.Instances.Items)
			{
				// A setting is skipped when its service mode differs, it does not use a watcher,
				// it already has one, or TryCreateFileSystemWatcher declines it.
				if (isService != uploadSetting.UseService || !uploadSetting.UseFileSystemWatcher || FileSystemWatchers.ContainsKey(uploadSetting) || !TryCreateFileSystemWatcher(uploadSetting, out FileSystemWatcher fileSystemWatcher))
				{
					continue;
				}
				FileSystemWatchers.Add(uploadSetting, fileSystemWatcher);
			}
		}

		private static bool ChangeFileSystemWatcher(UploadSetting uploadSetting, FileSystemWatcher fileSystemWatcher)
		{
			// Returning false makes the caller dispose and drop the watcher; any setting with
			// UseService set is dropped here.
			if (uploadSetting.DataExtractor != "NONE"
				|| uploadSetting.UseService
				|| !uploadSetting.UseFileSystemWatcher
				|| !Directory.Exists(uploadSetting.SourcePath))
			{
				return false;
			}

			var oldPath = fileSystemWatcher.Path;
			var newPath = uploadSetting.SourcePath;
			// The comparison ignores case, so a path that differs only in case does not reassign
			// Path.
			if (string.Compare(oldPath, newPath, StringComparison.OrdinalIgnoreCase) != 0)
			{
				System.Diagnostics.Debug.WriteLine(@"Changing FileSystemWatcher path from """ + oldPath + @""" to """ + newPath + @"""");
				fileSystemWatcher.Path = newPath;
			}
			return true;
		}

		public static void CheckFileReadable(string filePath, bool dontMove)
		{
			FileStream fs = null;
			try
			{
				// Opening with FileShare.None throws IOException while another process holds the
				// file, for example while it is still being written; with dontMove, ReadWrite
				// sharing is allowed. The stream is closed at once, so the open is only a test.
				fs = File.Open(filePath, FileMode.Open, FileAccess.Read, dontMove ? FileShare.ReadWrite : FileShare.None);
			}
			finally
			{
				if (fs != null)
				{
					fs.Close();
				}
			}
		}
	}
}

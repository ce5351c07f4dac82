using PrinoVan.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PrinoVan.Utils {
    public static class TaskSchedulerJobManager {

        public static readonly string JOB_DIRECTORY = Path.Combine(MiscUtils.GetConfigPathProgramData(), "TaskSchedulerJobs");

        private static string GetJobFilePath(TaskSchedulerJob job) {
            // Runs on every lookup, reads included, so the directory exists and grants Everyone
            // full access before any job file is touched.
            Directory.CreateDirectory(JOB_DIRECTORY);
            MiscUtils.GiveEveryoneFullAccessToDirectory(JOB_DIRECTORY);
            // One file per job, named after the enum value, with one argument per line.
            return Path.Combine(JOB_DIRECTORY, $"{job}.txt");
        }

        public static bool HasJob(TaskSchedulerJob job) => HasJob(job, out _);

        public static bool HasJob(TaskSchedulerJob job, out string[] args) {
            string jobPath = GetJobFilePath(job);
            if (File.Exists(jobPath)) {
                Debug.WriteLine($"Job \"{job}\" exist");
                // An empty job file still counts as a job and yields an empty array.
                args = File.ReadAllLines(jobPath);
                return true;
            }
            Debug.WriteLine($"Job \"{job}\" doesn't exist");
            args = null;
            return false;
        }

        public static void AddJob(TaskSchedulerJob job) => AddJob(job, null);

        public static void AddJob(TaskSchedulerJob job, string[] args) {
            string jobPath = GetJobFilePath(job);
            args = args ?? Array.Empty<string>();
            // A new job is written even with no arguments, since the file's existence is the job
            // marker.
            if (!File.Exists(jobPath)) {
                File.WriteAllLines(jobPath, args);
                return;
            }
            if (args.Length == 0) {
                return;
            }
            string[] existingArgs = File.ReadAllLines(jobPath);
            string[] newArgs = Merge(existingArgs, args);
            File.WriteAllLines(jobPath, newArgs);
        }

        public static void DeleteJob(TaskSchedulerJob job) {
            string filePath = GetJobFilePath(job);
            // File.Delete does not throw when the file is already absent.
            File.Delete(filePath);
        }

        private static string[] Merge(string[] existingArgs, string[] newArgs) {
            // The early returns keep duplicates that already exist within a single list.
            if (existingArgs.Length == 0) {
                return newArgs;
            }
            if (newArgs.Length == 0) {
                return existingArgs;
            }
            // avoid duplicates
            HashSet<string> mergedArgs = new HashSet<string>(existingArgs);
            foreach (string s in newArgs) {
                mergedArgs.Add(s);
            }
            return mergedArgs.ToArray();
        }

    }
}

/*
 * Lets the user choose which scheduled jobs are registered, with one row per TaskSchedulerJob
 * value, pre-ticked when TaskSchedulerJobManager already has that job. Save walks every row,
 * adding ticked jobs and deleting unticked ones, then closes with true; Cancel closes with false
 * and changes nothing.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using PrinoVan.Enums;
using PrinoVan.Utils;
using ReactiveUI;

namespace PrinoVan.ViewModel
{
    public class TaskSchedulerJobEditWindowViewModel : ReactiveObject
    {
        private readonly Action<bool?> _closeAction;
        public TaskSchedulerJobViewModel[] TaskSchedulerJobs { get; }
        public ReactiveCommand<Unit, Unit> SaveCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }
        public ReactiveCommand<Unit, Unit> OpenJobDirectoryCommand { get; }

        public TaskSchedulerJobEditWindowViewModel(Action<bool?> closeAction)
        {
            _closeAction = closeAction;

            // Enum.GetValues yields every defined value, so each enum member gets a row without
            // further code here.
            TaskSchedulerJobs = ((TaskSchedulerJob[])Enum.GetValues(typeof(TaskSchedulerJob))).Select(x => new TaskSchedulerJobViewModel(x)).ToArray();

            SaveCommand = ReactiveCommand.Create(() =>
            {
                // Each job is re-applied from its checkbox whatever its earlier state, so an
                // unchanged ticked job is added again and an unticked one deleted again.
                foreach (TaskSchedulerJobViewModel job in TaskSchedulerJobs)
                {
                    if (job.IsSelected)
                    {
                        TaskSchedulerJobManager.AddJob(job.TaskSchedulerJob);
                    }
                    else
                    {
                        TaskSchedulerJobManager.DeleteJob(job.TaskSchedulerJob);
                    }
                }

                _closeAction(true);
            });
            CancelCommand = ReactiveCommand.Create(() =>
            {
                _closeAction(false);
            });
            OpenJobDirectoryCommand = ReactiveCommand.Create(() =>
            {
                // Opens Explorer on the job directory; with UseShellExecute false the executable
                // is started directly, and the Process object is disposed at once since nothing
                // waits on it.
                Process.Start(new ProcessStartInfo("explorer.exe", TaskSchedulerJobManager.JOB_DIRECTORY) { UseShellExecute = false }).Dispose();
            });
        }
    }

    public class TaskSchedulerJobViewModel : ReactiveObject
    {
        public TaskSchedulerJob TaskSchedulerJob { get; }
        public string Name { get; }
        /// <summary>
        /// Plain auto-property without change notification; its starting value comes from HasJob in
        /// the constructor.
        /// </summary>
        public bool IsSelected { get; set; }

        public TaskSchedulerJobViewModel(TaskSchedulerJob taskSchedulerJob)
        {
            TaskSchedulerJob = taskSchedulerJob;
            Name = MiscUtils.GetFriendlyString(taskSchedulerJob);

            IsSelected = TaskSchedulerJobManager.HasJob(taskSchedulerJob);
        }
    }
}

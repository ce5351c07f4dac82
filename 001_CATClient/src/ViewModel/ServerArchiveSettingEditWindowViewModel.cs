/*
 * Edits a server archive setting's target folder and daily execution time, with the time edited as
 * text and parsed into the setting only on save. BeginEdit starts the setting's edit transaction
 * and fills the text as hh:mm. Save is blocked while either validation rule fails, and the
 * messages of all failing rules are shown together. Cancel rolls the setting back. DoClose must be
 * assigned before either command runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Windows;
using PrinoVan.Model;
using Ookii.Dialogs.Wpf;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;

namespace PrinoVan.ViewModel
{
    public class ServerArchiveSettingEditWindowViewModel : ReactiveValidationObject<ServerArchiveSettingEditWindowViewModel>
    {
        [Reactive]
        public ServerArchiveSetting ServerArchiveSetting { get; set; }
        
        private string m_dailyExecutionTime;
        public string DailyExecutionTime { get => m_dailyExecutionTime; set => this.RaiseAndSetIfChanged(ref m_dailyExecutionTime, value); }

        public ReactiveCommand<Unit, Unit> BrowseTargetCommand { get; }
        public ReactiveCommand<Unit, Unit> SaveCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        public Action<bool?> DoClose { get; set; }

        public ServerArchiveSettingEditWindowViewModel()
        {
            // A placeholder instance lets the validation rule's path expression evaluate before
            // BeginEdit supplies the real setting.
            ServerArchiveSetting = new ServerArchiveSetting();

            BrowseTargetCommand = ReactiveCommand.Create(() =>
            {
                VistaFolderBrowserDialog dialog = new VistaFolderBrowserDialog()
                {
                    SelectedPath = ServerArchiveSetting.TargetPath + "\\"
                };
                if (dialog.ShowDialog() == true)
                {
                    ServerArchiveSetting.TargetPath = dialog.SelectedPath;
                }
            });

            SaveCommand = ReactiveCommand.Create(() =>
            {
                if (!ValidationContext.GetIsValid())
                {
                    // Each failing validation can carry several texts, so they are flattened and
                    // shown one per line.
                    var errors = ValidationContext.Validations
                        .Where(x => !x.IsValid)
                        .Select(x => x.Text)
                        .SelectMany(x => x);
                    MessageBox.Show(String.Join("\n", errors));
                    return;
                }
                
                // Parse cannot fail here because the rule below already required TryParse to
                // succeed; "07:30" becomes 7 hours 30 minutes.
                ServerArchiveSetting.DailyExecutionTime = TimeSpan.Parse(DailyExecutionTime);
                ServerArchiveSetting.EndEdit();

                DoClose(true);
            });
            
            CancelCommand = ReactiveCommand.Create(() =>
            {
                ServerArchiveSetting.CancelEdit();
                DoClose(false);
            });

            // Null or blank paths give the "required" message; a non-blank path is checked against
            // the disk, giving "Path X not found" when missing.
            this.ValidationRule(vm => vm.ServerArchiveSetting.TargetPath, v =>
            {
                string path = v ?? "";
                return !String.IsNullOrWhiteSpace(path) && Directory.Exists(path);
            }, v =>
            {
                string path = v ?? "";
                return String.IsNullOrWhiteSpace(path) ? "A target path is required" : $"Path {path} not found";
            });

            // Accepts times from zero up to just under one day. "-01:00" parses as negative and is
            // rejected, and "1.00:00" equals exactly one day and fails the strict less-than check.
            this.ValidationRule(vm => vm.DailyExecutionTime,
                v => TimeSpan.TryParse(v, out var time) && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1),
                v => "Please enter a valid daily execution time (hh:mm)");
        }

        public void BeginEdit(ServerArchiveSetting serverArchiveSetting)
        {
            ServerArchiveSetting = serverArchiveSetting;
            ServerArchiveSetting.BeginEdit();
            // The escaped colon gives hours and minutes only, so any seconds in the stored time
            // are dropped from the text and lost on the next save.
            DailyExecutionTime = ServerArchiveSetting.DailyExecutionTime.ToString(@"hh\:mm");
        }
    }
}

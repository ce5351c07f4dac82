/*
 * Edits one UploadSetting in a dialog, checks its fields with ReactiveUI validation rules, and
 * closes through the DoClose callback. BeginEdit hands in the setting and opens its edit session.
 * SaveCommand ends that session only when every rule passes and the token check succeeds, while
 * CancelCommand rolls it back. Rules that need two values observe tuple properties, and
 * WhenAnyValue subscriptions notify those tuples whenever either part changes, so the rules run
 * again.
 */
using PrinoVan.Model;
using PrinoVan.Utils;
using Ookii.Dialogs.Wpf;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Reactive;
using System.Reactive.Disposables;


namespace PrinoVan.ViewModel
{
    public class UploadSettingEditWindowViewModel : ReactiveValidationObject<UploadSettingEditWindowViewModel>
    {
        /// <summary>
        /// [Reactive] makes the swap in BeginEdit raise a notification, so the WhenAnyValue chains
        /// through UploadSetting follow the new object.
        /// </summary>
        [Reactive]
        public UploadSetting UploadSetting { get; private set; }
        /// <summary>
        /// Raw text of the delay field, kept apart from the model's int so that input which does
        /// not parse can still be shown and validated.
        /// </summary>
        private string m_uploadDelay;
        public string UploadDelay
        {
            get => m_uploadDelay;
            set
            {
                if(m_uploadDelay != value)
                {
                    this.RaiseAndSetIfChanged(ref m_uploadDelay, value);
                    // The model only takes text that parses, so for "12a" it keeps its previous
                    // delay, and the delay rule flags the text while the file system watcher is
                    // on.
                    if(int.TryParse(value, out int v))
                    {
                        UploadSetting.UploadDelay = v;

                    }
                }
            }
        }

        /// <summary>
        /// These pairs let a single validation rule see two values; they are rebuilt on each read
        /// and notified by the subscriptions at the end of the constructor.
        /// </summary>
        public (string,bool) ProcessedTargetPathDontMoveFilesTuple => (UploadSetting.ProcessedTargetPath, UploadSetting.DontMoveFiles);
        public (bool, string) UseFileSystemWatcherUploadDelayTuple => (UploadSetting.UseFileSystemWatcher, UploadDelay);
        public (string, string) SourcePathProcessedTargetPathTuple => (UploadSetting.SourcePath, UploadSetting.ProcessedTargetPath);
        public string ValidationErrorText => ValidationContext.Text.ToSingleLine("\n");
        public ReactiveCommand<Unit, Unit> SaveCommand { get; }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; }
        public ReactiveCommand<Unit, Unit> BrowseSourceCommand { get; }
        public ReactiveCommand<Unit, Unit> BrowseArchiveCommand { get; }
        /// <summary>
        /// Set by the window; it receives true after a successful save and false on cancel.
        /// </summary>
        public Action<bool?> DoClose { get; set; }
        public ReactiveCommand<CancelEventArgs, Unit> OnClosingCommand { get; }

        private System.Reactive.Disposables.CompositeDisposable _disposables = new System.Reactive.Disposables.CompositeDisposable();

        public UploadSettingEditWindowViewModel()
        {
            // Placeholder so the bindings and rules have an object before BeginEdit supplies the
            // real setting.
            UploadSetting = new UploadSetting();
            SaveCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                // On failure, the text of every failing rule is joined into one message box and
                // the dialog stays open.
                if (!ValidationContext.GetIsValid())
                {
                    var errors = ValidationContext.Validations.Where(x => !x.IsValid).Select(x=>x.Text).SelectMany( x=>x );
                    MessageBox.Show(string.Join("\n",errors), "Error saving",MessageBoxButton.OK,MessageBoxImage.Hand);
                    return;
                }
                // The awaited UiUtils check on the token; a false result leaves the dialog open
                // without ending the edit.
                if(!await UiUtils.CheckIfInterfaceTokenExistsForImport(UploadSetting.InterfaceToken))
                {
                    return;
                }
                // The text is parsed again here because, with the watcher off, the delay rule
                // accepts any text, so "abc" is saved as 0.
                UploadSetting.UploadDelay = int.TryParse(UploadDelay, out int uploadDelay) ? uploadDelay : 0;
                // EndEdit and CancelEdit pair with the BeginEdit call made in BeginEdit, so that
                // method has to run before either command.
                UploadSetting.EndEdit();
                DoClose.Invoke(true);
            });
            CancelCommand = ReactiveCommand.Create(() =>
            {
                UploadSetting.CancelEdit();
                DoClose.Invoke(false);
            });

            BrowseSourceCommand = ReactiveCommand.Create(() =>
            {
                VistaFolderBrowserDialog vistaFolderBrowserDialog = new VistaFolderBrowserDialog();
                // The trailing backslash opens the dialog inside the current folder; the path is
                // only replaced when the user confirms.
                vistaFolderBrowserDialog.SelectedPath = $@"{UploadSetting.SourcePath}\";

                if (vistaFolderBrowserDialog.ShowDialog() == true)
                {
                    UploadSetting.SourcePath = vistaFolderBrowserDialog.SelectedPath;
                }
            });
            BrowseArchiveCommand = ReactiveCommand.Create(() =>
            {
                VistaFolderBrowserDialog vistaFolderBrowserDialog = new VistaFolderBrowserDialog();
                vistaFolderBrowserDialog.SelectedPath = $@"{UploadSetting.ProcessedTargetPath}\";

                if (vistaFolderBrowserDialog.ShowDialog() == true)
                {
                    UploadSetting.ProcessedTargetPath = vistaFolderBrowserDialog.SelectedPath;
                }
            });

            // The source must be non-blank and exist on disk; the message tells a missing value
            // apart from a path that is not found.
            this.ValidationRule(
                x => x.UploadSetting.SourcePath,
                v => !string.IsNullOrWhiteSpace(v) && System.IO.Directory.Exists(v),
                v =>
                {
                    if (string.IsNullOrWhiteSpace(v))
                    {
                        return "A source path is required";
                    }
                    else
                    {
                        return $"Path {v} not found";
                    }
                })
                .DisposeWith(_disposables);
            
            // An archive folder is only required while DontMoveFiles is false; when it is true,
            // any value passes.
            this.ValidationRule(
                x => x.ProcessedTargetPathDontMoveFilesTuple, 
                v => v.Item2 || (!string.IsNullOrWhiteSpace(v.Item1) && System.IO.Directory.Exists(v.Item1)),
                v =>
                {
                    if (string.IsNullOrWhiteSpace(v.Item1))
                    {
                        return "An archive path is required if don't move files is disabled";
                    }
                    else
                    {
                        return $"Path {v.Item1} not found";
                    }
                })
                .DisposeWith(_disposables);

            // The delay only has to parse as an int while the file system watcher is used.
            this.ValidationRule(
                x => x.UseFileSystemWatcherUploadDelayTuple, 
                v => !v.Item1 || int.TryParse(v.Item2,out _),
                v=>"Please enter a valid upload delay")
                .DisposeWith(_disposables);

            // Fails when the archive equals the source or lies beneath it, and passes for an empty
            // archive or a null source. Example: with source "C:\Data" and archive "C:\Data\Done",
            // the parent is "C:\Data", and "C:\Data\" starts with "C:\Data\", so the rule fails.
            this.ValidationRule(
                x => x.SourcePathProcessedTargetPathTuple,
                v => string.IsNullOrEmpty(v.Item2) || v.Item1 == null || new Func<bool>(() => 
                {
                    var sourcepath = v.Item1.TrimEnd(' ');
                    var archivepath = v.Item2.TrimEnd(' ');
                    if( archivepath.Equals(sourcepath, StringComparison.OrdinalIgnoreCase) )
                    {
                        return false;
                    }

                    // Only the archive's parent is compared, which is why equality with the source
                    // is tested separately just above.
                    var directoryNameArchivePath = System.IO.Path.GetDirectoryName(archivepath);

                    // Adding a backslash on both sides stops a prefix match: archive
                    // "C:\Data2\Out" gives "C:\Data2\", which does not start with "C:\Data\". A
                    // source of "C:\" still becomes "C:\".
                    if ( (directoryNameArchivePath != null) && ((directoryNameArchivePath + "\\").StartsWith(sourcepath.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) )
                    {
                        return false;
                    }

                    return true;
                })(),
                v => "The Archive path cannot be contained in the SourcePath")
                .DisposeWith(_disposables);


            // Only a non-blank value is required here; whether the token exists is checked on
            // save.
            this.ValidationRule(
                x => x.UploadSetting.InterfaceToken,
                v =>
                {
                    return !string.IsNullOrWhiteSpace(v);
                },
                v =>
                {
                    if (string.IsNullOrWhiteSpace(v))
                    {
                        return "Please enter an Interface Token";
                    }
                    else
                    {
                        return $"Invalid Interface Token: {v}";
                    }
                }).DisposeWith(_disposables);

            // One helper supplies both the test and the message, with null meaning valid, and both
            // results are waited for synchronously.
            this.ValidationRule(
                x => x.UploadSetting.FilePatternRegex,
                v => TestRegexValidationError(v).GetAwaiter().GetResult() == null,
                v => TestRegexValidationError(v).GetAwaiter().GetResult())
                .DisposeWith(_disposables);


            // Each pair of subscriptions below notifies a tuple when either of its parts changes,
            // and that notification makes the tuple's rule run again.
            this.WhenAnyValue(x => x.UploadSetting.ProcessedTargetPath).Subscribe(x=>{this.RaisePropertyChanged("ProcessedTargetPathDontMoveFilesTuple");}).DisposeWith(_disposables);
            this.WhenAnyValue(x => x.UploadSetting.DontMoveFiles).Subscribe(x => { this.RaisePropertyChanged("ProcessedTargetPathDontMoveFilesTuple"); }).DisposeWith(_disposables);

            this.WhenAnyValue(x => x.UploadSetting.UseFileSystemWatcher).Subscribe(x => { this.RaisePropertyChanged("UseFileSystemWatcherUploadDelayTuple"); }).DisposeWith(_disposables);
            this.WhenAnyValue(x => x.UploadDelay).Subscribe(x => { this.RaisePropertyChanged("UseFileSystemWatcherUploadDelayTuple"); }).DisposeWith(_disposables);

            this.WhenAnyValue(x => x.UploadSetting.SourcePath).Subscribe(x => { this.RaisePropertyChanged("SourcePathProcessedTargetPathTuple"); }).DisposeWith(_disposables);
            this.WhenAnyValue(x => x.UploadSetting.ProcessedTargetPath).Subscribe(x => { this.RaisePropertyChanged("SourcePathProcessedTargetPathTuple"); }).DisposeWith(_disposables);

            ValidationContext.Changed.Subscribe(x => this.RaisePropertyChanged(nameof(ValidationErrorText))).DisposeWith(_disposables);
        }

        /// <summary>
        /// Replaces the placeholder with the caller's setting and starts its edit session. It then
        /// copies the delay into the text field, and the setter parses it straight back without
        /// changing the model.
        /// </summary>
        public void BeginEdit(UploadSetting uploadSetting)
        {
            UploadSetting = uploadSetting;
            UploadSetting.BeginEdit();

            UploadDelay = UploadSetting.UploadDelay.ToString();
        }

        /// <summary>
        /// Returns the ArgumentException message for a bad pattern, and null for an empty or valid
        /// one. Matching against "" is enough, because Regex parses the pattern before it matches.
        /// ConfigureAwait(false) lets the task finish off the caller's context, so GetResult in the
        /// rule can block on it.
        /// </summary>
        public static async Task<string> TestRegexValidationError(string regex)
        {
            return await Task.Run(() =>
            {
                if (string.IsNullOrEmpty(regex))
                {
                    return null;
                }

                try
                {
                    _ = System.Text.RegularExpressions.Regex.Match("",regex);
                }
                catch (ArgumentException e)
                {
                    return e.Message;
                }

                return null;
            }).ConfigureAwait(false);
        }
    }
}

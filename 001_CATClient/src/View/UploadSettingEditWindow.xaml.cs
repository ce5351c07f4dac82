/*
 * A modal WPF dialog for editing one upload setting. The constructor creates its own view model,
 * and on activation binds the form's controls to that model's UploadSetting and its commands. It
 * also gives the view model a delegate for closing the dialog, and cancels the edit whenever the
 * window closes. Callers open it through the ShowDialog overload, which starts the edit before
 * showing the window.
 */
using System;
using System.Reactive.Disposables;

using System.Windows;

using PrinoVan.ViewModel;

using ReactiveUI;

namespace PrinoVan.View {
	/// <summary>
	/// Interaction logic for UploadSettingEditWindow.xaml
	/// </summary>
	public partial class UploadSettingEditWindow : ReactiveWindow<UploadSettingEditWindowViewModel> {
		public UploadSettingEditWindow () {
			this.InitializeComponent ();
			this.ViewModel = new UploadSettingEditWindowViewModel ();
			this.DataContext = this.ViewModel;
			// Every binding and subscription made here is added to the activation's disposables,
			// so it is released when the window deactivates.
			this.WhenActivated (disposables => {
				this.Bind (ViewModel, vm => vm.UploadSetting.DataExtractor, v => v.dataExtractorCombo.SelectedValue)
					.DisposeWith (disposables);

				this.Bind (ViewModel, vm => vm.UploadSetting.InterfaceToken, v => v.interfaceTokenTextBox.Text)
					.DisposeWith (disposables);

				this.Bind (ViewModel, vm => vm.UploadSetting.SourcePath, v => v.sourcePathTextBox.Text)
					.DisposeWith (disposables);

				this.Bind (ViewModel, vm => vm.UploadSetting.ProcessedTargetPath, v => v.archivePathTextBox.Text)
					.DisposeWith (disposables);

				this.Bind (ViewModel, vm => vm.UploadSetting.FilePatternRegex, v => v.filePatternTextBoxRegex.Text)
					.DisposeWith (disposables);

				this.Bind (ViewModel, vm => vm.UploadSetting.WindowsFilePattern, v => v.windowsFilePatternTextBox.Text)
					.DisposeWith (disposables);

				this.Bind (ViewModel, vm => vm.UploadDelay, v => v.uploadDelayTextBox.Text)
					.DisposeWith (disposables);

				// The view-to-model converter reads IsChecked.Value, so the checkbox must never be
				// left indeterminate (null).
				this.Bind (ViewModel, vm => vm.UploadSetting.DontMoveFiles, v => v.dontMoveFilesCheckBox.IsChecked, x => x, x => x.Value)
					.DisposeWith (disposables);

				this.Bind (ViewModel, vm => vm.UploadSetting.UseService, v => v.useServiceCheckBox.IsChecked)
					.DisposeWith (disposables);

				this.Bind (ViewModel, vm => vm.UploadSetting.Owner, v => v.userTextBox.Text)
					.DisposeWith (disposables);

				this.Bind (ViewModel, vm => vm.UploadSetting.UseFileSystemWatcher, v => v.useFileSystemWatcherCheckBox.IsChecked, x => x, x => x.Value)
					.DisposeWith (disposables);

				this.Bind (ViewModel, vm => vm.UploadSetting.UseTimestampToFindNewFiles, v => v.useTimestampToFindNewFilesCheckBox.IsChecked)
					.DisposeWith (disposables);

				// The timestamp checkbox is enabled only while DontMoveFiles is true.
				this.Bind (ViewModel, vm => vm.UploadSetting.DontMoveFiles, v => v.useTimestampToFindNewFilesCheckBox.IsEnabled)
					.DisposeWith (disposables);

				this.Bind (ViewModel, vm => vm.UploadSetting.NestWithWriteTimestamp, v => v.nestWithWriteTimestampCheckBox.IsChecked)
					.DisposeWith (disposables);

				// The upload delay controls are editable only when the file system watcher is
				// used.
				this.OneWayBind (ViewModel, vm => vm.UploadSetting.UseFileSystemWatcher, v => v.uploadDelayStackPanel.IsEnabled)
					.DisposeWith (disposables);

				this.OneWayBind (ViewModel, vm => vm.BrowseSourceCommand, v => v.browseSourceButton.Command)
					.DisposeWith (disposables);

				this.OneWayBind (ViewModel, vm => vm.BrowseArchiveCommand, v => v.browseArchiveButton.Command)
					.DisposeWith (disposables);

				this.OneWayBind (ViewModel, vm => vm.SaveCommand, v => v.okButton.Command)
					.DisposeWith (disposables);

				this.OneWayBind (ViewModel, vm => vm.CancelCommand, v => v.cancelButton.Command)
					.DisposeWith (disposables);

				this.OneWayBind (ViewModel, vm => vm.ValidationErrorText, v => v.formErrorsTextBox.Text)
					.DisposeWith (disposables);

				// NOTE: Close window from VM
				ViewModel.DoClose = result => {
					// The result passed in by the view model becomes the value that ShowDialog
					// returns.
					this.DialogResult = result;
					this.Close ();
				};

				this.Events ().Closed
					.Subscribe (eventArgs => {
						// This runs on every close, whether the dialog was saved or cancelled.
						this.ViewModel.UploadSetting.CancelEdit ();
					});
			});
		}

		public bool? ShowDialog (Model.UploadSetting uploadSetting) {
			// The edit must begin before the window is shown, because the bindings read
			// UploadSetting once the window activates.
			this.ViewModel.BeginEdit (uploadSetting);
			return base.ShowDialog ();
		}
	}
}

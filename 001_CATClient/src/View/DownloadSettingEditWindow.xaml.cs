using System;
using System.Reactive.Disposables;
using System.Windows;
using PrinoVan.Model;
using PrinoVan.ViewModel;
using ReactiveUI;

namespace PrinoVan.View
{
    /// <summary>
    /// Interaction logic for DownloadSettingEditWindow.xaml
    /// </summary>
    public partial class DownloadSettingEditWindow : ReactiveWindow<DownloadSettingEditWindowViewModel>
    {
        public DownloadSettingEditWindow()
        {
            InitializeComponent();
            // DoClose is set in the constructor, so the view model can close the window even
            // before activation.
            ViewModel = new DownloadSettingEditWindowViewModel();
            DataContext = ViewModel;
            ViewModel.DoClose = result =>
            {
                // WPF accepts DialogResult only on a window opened with ShowDialog; otherwise it
                // throws.
                DialogResult = result;
                Close();
            };
            // PasswordBox.Password is not a dependency property, so it cannot be bound. It is
            // synced by hand: view model to view through this callback, view to view model through
            // PasswordChanged.
            ViewModel.PasswordChanged = password => passwordBox.Password = password;

            this.WhenActivated(disposables =>
            {
                this.OneWayBind(ViewModel, vm => vm.UrlSuggestions, v => v.urlComboBox.ItemsSource)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.DownloadSetting.Url, v => v.urlComboBox.Text)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ServerDBSuggestions, v => v.serverDbComboBox.ItemsSource)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.DownloadSetting.ServerDB, v => v.serverDbComboBox.Text)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.UsernameSuggestions, v => v.usernameComboBox.ItemsSource)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.DownloadSetting.Username, v => v.usernameComboBox.Text)
                    .DisposeWith(disposables);

                // The plain text box shows the same password; ShowPassword makes exactly one of
                // the two boxes visible.
                this.Bind(ViewModel, vm => vm.DownloadSetting.Password, v => v.passwordTextBox.Text)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ShowPassword, v => v.passwordTextBox.Visibility,
                        x => x ? Visibility.Visible : Visibility.Collapsed)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ShowPassword, v => v.passwordBox.Visibility,
                        x => x ? Visibility.Collapsed : Visibility.Visible)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ShowPassword, v => v.showPasswordButton.Content,
                        x => x ? "Hide" : "Show")
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.ShowPasswordCommand, v => v.showPasswordButton)
                    .DisposeWith(disposables);

                this.BindCommand(ViewModel, vm => vm.CheckConnectionCommand, v => v.checkConnectionButton)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ConnectionStatus, v => v.connectionStatusLabel.Content)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.ConnectionStatusLabelBrush, v => v.connectionStatusLabel.Foreground)
                    .DisposeWith(disposables);

                this.OneWayBind(ViewModel, vm => vm.ModelSuggestions, v => v.modelComboBox.ItemsSource)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.DownloadSetting.FullModelName, v => v.modelComboBox.Text)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.BasePathSuggestions, v => v.basePathComboBox.ItemsSource)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.DownloadSetting.BasePath, v => v.basePathComboBox.Text)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.BrowseBasePathCommand, v => v.browseBasePathButton)
                    .DisposeWith(disposables);
                // Clearing the date picker (null) keeps the previous DownloadOldest, so the view
                // never sets it to null.
                this.Bind(ViewModel, vm => vm.DownloadSetting.DownloadOldest, v => v.downloadOldestDatePicker.SelectedDate,
                        x => x, x => x ?? ViewModel.DownloadSetting.DownloadOldest)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.DownloadSetting.SaveModelData, v => v.saveModelDataCheckBox.IsChecked,
                        x => x, x => x.Value)
                    .DisposeWith(disposables);

                this.Bind(ViewModel, vm => vm.DownloadSetting.ArchiveImmediately, v => v.archiveImmediatelyCheckBox.IsChecked,
                        x => x, x => x.Value)
                    .DisposeWith(disposables);
                // The archive-after fields are disabled while archiving immediately is on.
                this.OneWayBind(ViewModel, vm => vm.DownloadSetting.ArchiveImmediately, v => v.archiveAfterStackPanel.IsEnabled,
                        x => !x)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.ArchiveAfterYears, v => v.archiveAfterYearsTextBox.Text)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.ArchiveAfterMonths, v => v.archiveAfterMonthsTextBox.Text)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.ArchiveAfterDays, v => v.archiveAfterDaysTextBox.Text)
                    .DisposeWith(disposables);

                this.BindCommand(ViewModel, vm => vm.SaveCommand, v => v.okButton)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.CancelCommand, v => v.cancelButton)
                    .DisposeWith(disposables);

                // PasswordBox has no binding, so its initial value is pushed in on every
                // activation.
                passwordBox.Password = ViewModel.DownloadSetting.Password;
            });
        }

        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.DownloadSetting.Password = passwordBox.Password;
        }

        public bool? ShowDialog(DownloadSetting downloadSetting)
        {
            // BeginEdit must run before the modal loop starts so the bindings show the setting
            // being edited.
            ViewModel.BeginEdit(downloadSetting);
            return base.ShowDialog();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Closed without OK: the setting keeps its values from before editing
            ViewModel.DownloadSetting.CancelEdit();
        }
    }
}

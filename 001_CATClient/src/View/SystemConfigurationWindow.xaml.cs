/*
 * Dialog code-behind for system configuration: the view model receives the installer flag, an
 * optional server override and a callback that sets DialogResult and closes the window. On
 * activation, the server choice, config token and proxy fields are bound, the previous-token panel
 * is collapsed when that token is null or empty, and the save and proxy-test commands are wired to
 * their buttons.
 */
namespace PrinoVan.View
{
using PrinoVan.ViewModel;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;

    /// <summary>
    /// SystemConfigurationWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class SystemConfigurationWindow : ReactiveWindow<SystemConfigurationEditWindowViewModel>
    {
        /// <summary>
        /// The parameterless form opens the dialog as if it were not started from the installer,
        /// with no server override.
        /// </summary>
        public SystemConfigurationWindow() : this(false)
        {
        }

        public SystemConfigurationWindow(bool startedFromInstaller,string serverSchemeHostOverride = null)
        {
            InitializeComponent();

            ViewModel = new SystemConfigurationEditWindowViewModel(startedFromInstaller, serverSchemeHostOverride, result =>
            {
                DialogResult = result;
                Close();
            });
            DataContext = ViewModel;

            this.WhenActivated(disposables =>
            {
                this.Bind(ViewModel, vm => vm.SelectedServer, v => v.serverCountryComboBox.SelectedItem)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.ConfigToken, v => v.configTokenTextBox.Text)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.SystemConfiguration.ProxyUrl, v => v.proxyUrlTextBox.Text)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.SystemConfiguration.ProxyUser, v => v.proxyUserTextBox.Text)
                    .DisposeWith(disposables);
                this.Bind(ViewModel, vm => vm.PreviousConfigToken, v => v.previousConfigTokenTextBox.Text)
                    .DisposeWith(disposables);
                this.OneWayBind(ViewModel, vm => vm.PreviousConfigToken, v => v.previousConfigTokenStackPanel.Visibility, x => string.IsNullOrEmpty(x) ? Visibility.Collapsed : Visibility.Visible)
                    .DisposeWith(disposables);

                this.BindCommand(ViewModel, vm => vm.SaveCommand, v => v.okButton)
                    .DisposeWith(disposables);
                this.BindCommand(ViewModel, vm => vm.TestProxyCommand, v => v.testProxyButton)
                    .DisposeWith(disposables);

                // PasswordBox.Password is not a dependency property and cannot be bound, so the
                // decrypted password is copied in on each activation and PasswordChanged writes
                // any edits back.
                proxyPasswordTextBox.Password = ViewModel.DecryptedProxyPassword;
                configTokenTextBox.Text = ViewModel.ConfigToken;
            });
        }

        /// <summary>
        /// DataContext is the view model assigned in the constructor, so this cast holds as long as
        /// nothing replaces it.
        /// </summary>
        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((SystemConfigurationEditWindowViewModel)DataContext).DecryptedProxyPassword = proxyPasswordTextBox.Password;
        }
    }
}

/*
 * Backs the dialog that edits one DownloadSetting. BeginEdit takes the setting, snapshots it,
 * fills the year, month and day text fields from its archive delay, and starts a model-suggestion
 * fetch without awaiting it. A PropertyChanged handler on the setting resets the cached connection
 * result whenever login-related fields change, so the next save tests the connection again.
 * SaveCommand runs the validation rules, then TryConnect, then turns the three text fields back
 * into ArchiveAfterTimeSpan before committing with EndEdit. CancelCommand reverts with CancelEdit,
 * and the view must assign DoClose before either command runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using System.Windows.Media;
using PrinoVan.Model;
using PrinoVan.Service.DownloadServiceHelper.API;
using PrinoVan.Service.DownloadServiceHelper.API.Models;
using PrinoVan.Utils;
using Ookii.Dialogs.Wpf;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Contexts;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;
using MessageBox = System.Windows.MessageBox;

namespace PrinoVan.ViewModel
{
    public class DownloadSettingEditWindowViewModel : ReactiveValidationObject<DownloadSettingEditWindowViewModel>
    {
        private static readonly Brush TryingToConnectBrush = new SolidColorBrush(Colors.Black);
        private static readonly Brush ConnectionFailedBrush = new SolidColorBrush(Colors.Red);
        private static readonly Brush ConnectionSucceededBrush = new SolidColorBrush(Colors.Green);

        public DownloadSettingEditWindowViewModel() : base(null)
        {
            // Gives the validation rules and archive setters a non-null setting to read until
            // BeginEdit replaces it.
            this.DownloadSetting = new DownloadSetting();

            this.BrowseBasePathCommand = ReactiveCommand.Create(() =>
            {
                // Opens the folder picker at the current base path with a backslash appended;
                // closing it without confirming leaves BasePath untouched.
                var dialog = new VistaFolderBrowserDialog {SelectedPath = this.DownloadSetting.BasePath + "\\"};
                if (dialog.ShowDialog().GetValueOrDefault())
                {
                    this.DownloadSetting.BasePath = dialog.SelectedPath;
                }
            });

            // The lambda is async, so the command's output is the Task it returns, and the command
            // itself finishes at the first await rather than when the save completes.
            this.SaveCommand = ReactiveCommand.Create(async () =>
            {
                // Each failing rule contributes all of its message lines. They are flattened and
                // shown together, one per line, before the connection is checked.
                if (!this.ValidationContext.GetIsValid())
                {
                    var errors = this.ValidationContext.Validations.Where(x => !x.IsValid).Select(x => x.Text)
                        .SelectMany(x => x);
                    MessageBox.Show(string.Join("\n", errors));
                    return;
                }

                // Passing false reuses the last connection result unless a tracked property has
                // reset it to Unknown. A repeated save after a failure therefore shows the cached
                // message instead of reconnecting; CheckConnectionCommand forces a new attempt.
                if (!await TryConnect(false))
                {
                    MessageBox.Show(ConnectionStatus);
                    return;
                }

                // Runs only after validation has ensured that the three archive fields are blank
                // or parse as integers, so IntOrZero cannot throw here.
                this.DownloadSetting.ArchiveAfterTimeSpan = CalculateArchiveAfterTimeSpan();
                // Commits the edit started in BeginEdit, then reports a positive result through
                // DoClose, which throws if the view never assigned it.
                this.DownloadSetting.EndEdit();
                this.DoClose(true);
            });

            this.CancelCommand = ReactiveCommand.Create(() =>
            {
                this.DownloadSetting.CancelEdit();
                this.DoClose(false);
            });

            this.CheckConnectionCommand = ReactiveCommand.Create(async () => { await TryConnect(true); });

            this.ShowPasswordCommand = ReactiveCommand.Create(() =>
            {
                // After the toggle, the current password is passed to PasswordChanged, if set, so
                // a listener receives it again.
                this.ShowPassword = !this.ShowPassword;
                this.PasswordChanged?.Invoke(this.DownloadSetting.Password);
            });

            // Model must be non-blank, and BasePath must name a directory that exists when the
            // rule is evaluated.
            this.ValidationRule(x => x.DownloadSetting.Model, v => !string.IsNullOrWhiteSpace(v),
                v => "A model is required");
            this.ValidationRule(x => x.DownloadSetting.BasePath,
                v => !string.IsNullOrWhiteSpace(v) && Directory.Exists(v),
                v => string.IsNullOrWhiteSpace(v) ? "A base path is required" : $"Path {v} not found");
            // A blank archive field counts as valid and becomes zero in IntOrZero. A non-blank one
            // must parse as an int, which also rejects values outside the int range.
            this.ValidationRule(x => x.ArchiveAfterYears,
                v => string.IsNullOrWhiteSpace(v) || int.TryParse(v, out _),
                v => string.IsNullOrWhiteSpace(v)
                    ? "Archive After Years is required"
                    : "Archive After Years must be a number");
            this.ValidationRule(x => x.ArchiveAfterMonths,
                v => string.IsNullOrWhiteSpace(v) || int.TryParse(v, out _),
                v => string.IsNullOrWhiteSpace(v)
                    ? "Archive After Months is required"
                    : "Archive After Months must be a number");
            this.ValidationRule(x => x.ArchiveAfterDays,
                v => string.IsNullOrWhiteSpace(v) || int.TryParse(v, out _),
                v => string.IsNullOrWhiteSpace(v)
                    ? "Archive After Days is required"
                    : "Archive After Days must be a number");

            // Started without awaiting. It fetches models only when Url, Username and Password are
            // all non-blank, and otherwise returns at once.
            this.RefreshSuggestions().ConfigureAwait(false);

            // Property initializers run before this body, so CredentialSuggestions is already
            // filled. The usernames are its keys, enumerated lazily each time the sequence is
            // read.
            this.UsernameSuggestions = this.CredentialSuggestions.Select(x => x.Key);
        }

        /// <summary>
        /// Uses fixed lengths: a year is 365 days and a month 30 days, except that exactly 12
        /// months counts as 365. For example, 1 year, 2 months and 5 days give 365 + 60 + 5 = 430
        /// days, while 12 months alone give 365 rather than 360. With ArchiveImmediately set, the
        /// fields are ignored and TimeBetweenUploadAndDownload is returned.
        /// </summary>
        private TimeSpan CalculateArchiveAfterTimeSpan()
        {
            if (this.DownloadSetting.ArchiveImmediately) return DownloadSetting.TimeBetweenUploadAndDownload;

            int years = IntOrZero(this.ArchiveAfterYears);
            int months = IntOrZero(this.ArchiveAfterMonths);
            int days = IntOrZero(this.ArchiveAfterDays);

            return TimeSpan.FromDays(years * 365) +
                   TimeSpan.FromDays(months == 12 ? 365 : months * 30) +
                   TimeSpan.FromDays(days);
        }

        /// <summary>
        /// Blank or null text becomes 0. Other text goes through int.Parse, which throws on
        /// non-numeric or out-of-range input, so callers rely on the validation rules having
        /// passed.
        /// </summary>
        internal static int IntOrZero(string s)
        {
            return string.IsNullOrWhiteSpace(s) ? 0 : int.Parse(s);
        }

        /// <summary>
        /// Writes zero parts as "0", unlike the change handler in BeginEdit, which leaves them
        /// null. When ArchiveImmediately is set, the fields keep whatever they held before.
        /// </summary>
        private void CalculateYearsMonthsAndDays()
        {
            if (this.DownloadSetting.ArchiveImmediately) return;

            this.DownloadSetting.GetArchiveAfterDateParts(out int years, out int months, out int days);
            this.ArchiveAfterYears = years.ToString();
            this.ArchiveAfterMonths = months.ToString();
            this.ArchiveAfterDays = days.ToString();
        }

        /// <summary>
        /// Talks to the server only when the status is Unknown or refresh is true; otherwise it
        /// returns the cached outcome. The model lookup runs only after a successful login. The
        /// status is raised twice so the label shows the in-progress state during the awaits and
        /// the final state afterwards, and only ConnectionSucceeded yields true.
        /// </summary>
        private async Task<bool> TryConnect(bool refresh)
        {
            if (this._connectionStatus == ViewModel.ConnectionStatus.Unknown | refresh)
            {
                this._connectionStatus = ViewModel.ConnectionStatus.TryingToConnect;
                this.RaisePropertyChanged(nameof(this.ConnectionStatus));

                if (await Connector.TryLogin(this.DownloadSetting))
                {
                    var doesModelExist = await Connector.DoesModelExist(this.DownloadSetting);
                    this._connectionStatus = doesModelExist
                        ? ViewModel.ConnectionStatus.ConnectionSucceeded
                        : ViewModel.ConnectionStatus.ConnectionFailedModelDoesntExist;
                }
                else
                {
                    this._connectionStatus = ViewModel.ConnectionStatus.ConnectionFailed;
                }

                this.RaisePropertyChanged(nameof(this.ConnectionStatus));
            }

            return this._connectionStatus == ViewModel.ConnectionStatus.ConnectionSucceeded;
        }

        /// <summary>
        /// With blank login fields or a failed login, the previous ModelSuggestions are kept, not
        /// cleared.
        /// </summary>
        private async Task RefreshSuggestions()
        {
            if (!this.IsAnyLoginInfoEmpty())
            {
                var success = await Connector.TryLogin(this.DownloadSetting);
                if (success)
                {
                    this.ModelSuggestions = await Connector.GetModels(this.DownloadSetting);
                }
            }
        }

        private bool IsAnyLoginInfoEmpty()
        {
            return string.IsNullOrWhiteSpace(this.DownloadSetting.Url) ||
                   string.IsNullOrWhiteSpace(this.DownloadSetting.Username) ||
                   string.IsNullOrWhiteSpace(this.DownloadSetting.Password);
        }

        /// <summary>
        /// Copies the display text of the suggestion whose ModelName equals the setting's Model
        /// into FullModelName. With no suggestions or no match, FullModelName is left as it was.
        /// </summary>
        private async Task RefreshSuggestionsAndSetSelected(DownloadSetting downloadSetting)
        {
            await this.RefreshSuggestions();
            if (!(this.ModelSuggestions is null))
            {
                var model = this.ModelSuggestions.FirstOrDefault(x => x.ModelName == downloadSetting.Model);
                if (!(model is null))
                {
                    downloadSetting.FullModelName = model.ToString();
                }
            }
        }

        /// <summary>
        /// Snapshotting comes first so CancelEdit can restore it. The model refresh is not awaited,
        /// so ModelSuggestions and FullModelName may change after this method returns.
        /// </summary>
        public void BeginEdit(DownloadSetting downloadSetting)
        {
            this.DownloadSetting = downloadSetting;
            this.DownloadSetting.BeginEdit();

            this.RefreshSuggestionsAndSetSelected(downloadSetting).ConfigureAwait(false);

            this.CalculateYearsMonthsAndDays();

            // A change to any of these properties invalidates an earlier connection test, so the
            // next save or check connects again.
            var clearConnectionStatusIfPropertiesChanged = new[]
                {"FriendlyModelName", "Url", "ServerDB", "Username", "Password"};
            this.DownloadSetting.PropertyChanged += async (s, e) =>
            {
                if (clearConnectionStatusIfPropertiesChanged.Contains(e.PropertyName))
                {
                    this._connectionStatus = ViewModel.ConnectionStatus.Unknown;
                    this.RaisePropertyChanged(nameof(this.ConnectionStatus));

                    // The friendly name plays no part in logging in, so only the other properties
                    // refetch the model list.
                    if (e.PropertyName != nameof(this.DownloadSetting.FriendlyModelName))
                    {
                        await this.RefreshSuggestions();
                    }

                    // A username with saved credentials fills in its password and passes it to
                    // PasswordChanged. This happens after the awaited refresh. Because Password is
                    // itself tracked, the assignment re-enters this handler, resetting the status
                    // and refreshing once more.
                    if (e.PropertyName == nameof(this.DownloadSetting.Username) &&
                        this.DownloadSetting.Username != null && this.CredentialSuggestions.TryGetValue(
                            this.DownloadSetting.Username, out var credentialSuggestions))
                    {
                        this.DownloadSetting.Password = credentialSuggestions.Password;
                        this.PasswordChanged?.Invoke(credentialSuggestions.Password);
                    }
                }

                // Refills the text fields only when all three are blank, so this handler does not
                // overwrite typed values. Zero parts become null: 0 years, 3 months and 0 days
                // leave only Months showing "3".
                if (e.PropertyName == nameof(this.DownloadSetting.ArchiveAfterTimeSpan))
                {
                    if (!string.IsNullOrWhiteSpace(this.ArchiveAfterYears) ||
                        !string.IsNullOrWhiteSpace(this.ArchiveAfterMonths) ||
                        !string.IsNullOrWhiteSpace(this.ArchiveAfterDays)) return;

                    this.DownloadSetting.GetArchiveAfterDateParts(out int years, out int months, out int days);
                    this.ArchiveAfterYears = years == 0 ? null : years.ToString();
                    this.ArchiveAfterMonths = months == 0 ? null : months.ToString();
                    this.ArchiveAfterDays = days == 0 ? null : days.ToString();
                }
            };
        }

        [Reactive] public DownloadSetting DownloadSetting { get; private set; }

        /// <summary>
        /// Each read also raises a change for ConnectionStatusLabelBrush, so a bound label re-reads
        /// its colour whenever the text refreshes. Unknown yields null; any other state yields its
        /// friendly string.
        /// </summary>
        public string ConnectionStatus
        {
            get
            {
                if (this._connectionStatus == ViewModel.ConnectionStatus.Unknown)
                {
                    this.RaisePropertyChanged(nameof(this.ConnectionStatusLabelBrush));
                    return null;
                }

                this.RaisePropertyChanged(nameof(this.ConnectionStatusLabelBrush));
                return this._connectionStatus.GetFriendlyString();
            }
        }

        /// <summary>
        /// A state without its own brush, such as ConnectionFailedModelDoesntExist, falls through
        /// to red.
        /// </summary>
        public Brush ConnectionStatusLabelBrush
        {
            get
            {
                if (this._connectionStatus == ViewModel.ConnectionStatus.Unknown)
                {
                    return null;
                }

                if (this._connectionStatus == ViewModel.ConnectionStatus.TryingToConnect)
                {
                    return TryingToConnectBrush;
                }

                if (this._connectionStatus == ViewModel.ConnectionStatus.ConnectionFailed)
                {
                    return ConnectionFailedBrush;
                }

                if (this._connectionStatus == ViewModel.ConnectionStatus.ConnectionSucceeded)
                {
                    return ConnectionSucceededBrush;
                }

                return ConnectionFailedBrush;
            }
        }

        /// <summary>
        /// Each of the three setters also raises ArchiveAfterString on the setting, so its
        /// listeners re-read it when a field changes. These setters need DownloadSetting to be
        /// non-null.
        /// </summary>
        public string ArchiveAfterYears
        {
            get => this.m_archiveAfterYears;
            set
            {
                this.RaiseAndSetIfChanged(ref this.m_archiveAfterYears, value);
                this.DownloadSetting.RaisePropertyChanged(nameof(DownloadSetting.ArchiveAfterString));
            }
        }

        public string ArchiveAfterMonths
        {
            get => this.m_archiveAfterMonths;
            set
            {
                this.RaiseAndSetIfChanged(ref this.m_archiveAfterMonths, value);
                this.DownloadSetting.RaisePropertyChanged(nameof(DownloadSetting.ArchiveAfterString));
            }
        }

        public string ArchiveAfterDays
        {
            get => this.m_archiveAfterDays;
            set
            {
                this.RaiseAndSetIfChanged(ref this.m_archiveAfterDays, value);
                this.DownloadSetting.RaisePropertyChanged(nameof(DownloadSetting.ArchiveAfterString));
            }
        }

        /// <summary>
        /// These lists are read from the shared CommonlyUsedSuggestions once, when the view model
        /// is created.
        /// </summary>
        public IEnumerable<string> UrlSuggestions { get; } =
            CommonlyUsedSuggestions.Singleton.GetSortedSuggestions(CommonlyUsedSuggestions.Singleton.Urls);

        public Dictionary<string, CredentialSuggestions> CredentialSuggestions { get; } =
            CommonlyUsedSuggestions.Singleton.GetSortedCredentialSuggestions();

        public IEnumerable<string> UsernameSuggestions { get; }

        public IEnumerable<string> ServerDBSuggestions { get; } =
            CommonlyUsedSuggestions.Singleton.GetSortedSuggestions(CommonlyUsedSuggestions.Singleton.ServerDBs);

        /// <summary>
        /// Null until a refresh with complete login data succeeds.
        /// </summary>
        public Service.DownloadServiceHelper.API.Models.Model[] ModelSuggestions
        {
            get => this.m_modelSuggestions;
            set => this.RaiseAndSetIfChanged(ref this.m_modelSuggestions, value);
        }

        public IEnumerable<string> BasePathSuggestions { get; } =
            CommonlyUsedSuggestions.Singleton.GetSortedSuggestions(CommonlyUsedSuggestions.Singleton.BasePaths);

        public bool ShowPassword
        {
            get => this.m_showPassword;
            set => this.RaiseAndSetIfChanged(ref this.m_showPassword, value);
        }

        public ReactiveCommand<Unit, Unit> BrowseBasePathCommand { get; }

        public ReactiveCommand<Unit, Task> SaveCommand { get; }

        public ReactiveCommand<Unit, Unit> CancelCommand { get; }

        public ReactiveCommand<Unit, Task> CheckConnectionCommand { get; }

        public ReactiveCommand<Unit, Unit> ShowPasswordCommand { get; }

        /// <summary>
        /// SaveCommand passes true and CancelCommand passes false; both throw if this is
        /// unassigned.
        /// </summary>
        public Action<bool?> DoClose { get; set; }

        public Action<string> PasswordChanged { get; set; }

        #region Backing Fields

        /// <summary>
        /// Drives both ConnectionStatus and its brush. Only TryConnect and the change handler in
        /// BeginEdit assign it.
        /// </summary>
        private ConnectionStatus _connectionStatus;
        private string m_archiveAfterYears;
        private string m_archiveAfterMonths;
        private string m_archiveAfterDays;
        private Service.DownloadServiceHelper.API.Models.Model[] m_modelSuggestions;
        private bool m_showPassword;

        #endregion
    }
}

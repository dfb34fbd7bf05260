/*
 * Backs the account page: it exposes sign-in, activation-code and license-plan state from
 * AccountService, plus the app's update check, as bindable properties and commands. Most page
 * properties just read through to the service. OnAccountPropertyChanged turns each service change
 * into change notices for the matching properties here. Property setters and that handler also
 * re-query the CanExecute predicates of the affected commands. A language switch re-raises every
 * property so localized strings are read again. The update flow runs check, confirm, download and
 * install in order, with progress written to UpdateStatus.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using PotatoMusic.App.Infrastructure;
using PotatoMusic.App.Models;
using PotatoMusic.App.Services;

namespace PotatoMusic.App.ViewModels;

/// <summary>
/// Account page state: social login binding, activation code, and plan status.
/// Subscribes to AccountService.PropertyChanged and republishes every page-visible
/// property so bindings stay live.
/// </summary>
public sealed class AccountViewModel : ObservableObject
{
    /// <summary>
    /// Built once and shared by all instances; freezing makes each brush unmodifiable and usable
    /// across threads. StatusBrush and ActivationMessageBrush both reuse these four.
    /// </summary>
    private static readonly Brush LicensedBrush = Freeze("#34C759");
    private static readonly Brush TrialBrush = Freeze("#007AFF");
    private static readonly Brush ExpiredBrush = Freeze("#FF3B30");
    private static readonly Brush UnverifiedBrush = Freeze("#FF9500");

    private readonly AccountService _account;
    private readonly UpdateService _update;

    private bool _agreedPrivacy;
    private bool _agreedTerms;
    private bool _isCheckingUpdate;
    /// <summary>
    /// Starts empty, so ActivateCommand cannot execute until a code with non-whitespace text is
    /// entered.
    /// </summary>
    private string _activationCode = "";
    private string _updateStatus = "";

    /// <summary>
    /// The commands' CanExecute predicates read live state, so WPF only re-evaluates them when
    /// RaiseCanExecuteChanged is called from the setters below or from OnAccountPropertyChanged.
    /// </summary>
    public AccountViewModel(AccountService account, UpdateService update)
    {
        _account = account;
        _update = update;
        _account.PropertyChanged += OnAccountPropertyChanged;
        Localization.LocalizationService.Instance.LanguageChanged += OnLanguageChanged;

        // A manual check passes false, so up-to-date and failure results also show a message box.
        CheckUpdateCommand = new AsyncRelayCommand(() => CheckForUpdatesAsync(false));
        // Login is enabled only when both agreements are ticked and no sign-in is in progress;
        // RaiseLoginCanExecute refreshes this whenever either input changes.
        LoginAppleCommand = new AsyncRelayCommand(_account.LoginWithAppleAsync,
            () => CanLogin && !IsLoadingAuth);
        LoginGoogleCommand = new AsyncRelayCommand(_account.LoginWithGoogleAsync,
            () => CanLogin && !IsLoadingAuth);
        CancelLoginCommand = new RelayCommand(_account.CancelLogin);
        LogoutCommand = new RelayCommand(_account.Logout);
        CheckoutCommand = new AsyncRelayCommand(_account.StartCheckoutAsync);
        OpenActivationCommand = new RelayCommand(() =>
        {
            _account.RequestActivation();
        });
        // The lambda reads _activationCode when the command runs, so it picks up the latest typed
        // value rather than the value at construction.
        ActivateCommand = new AsyncRelayCommand(() => _account.ActivateAsync(_activationCode),
            () => !IsActivating && !string.IsNullOrWhiteSpace(_activationCode));
        // Goes through the ActivationCode property rather than the field so that ActivateCommand's
        // CanExecute is re-queried, then resets the service's activation message and result.
        ClearActivationCommand = new RelayCommand(() =>
        {
            ActivationCode = "";
            _account.ClearActivationState();
        });
    }

    public AccountService Account => _account;

    // ---- commands ---------------------------------------------------------

    public AsyncRelayCommand LoginAppleCommand { get; }
    public AsyncRelayCommand LoginGoogleCommand { get; }
    public RelayCommand CancelLoginCommand { get; }
    public RelayCommand LogoutCommand { get; }

    public AsyncRelayCommand CheckoutCommand { get; }
    public RelayCommand OpenActivationCommand { get; }
    public AsyncRelayCommand ActivateCommand { get; }
    public RelayCommand ClearActivationCommand { get; }
    public AsyncRelayCommand CheckUpdateCommand { get; }

    // ---- update state -----------------------------------------------------

    /// <summary>Label for the current client version, localized at call time.</summary>
    public string CurrentVersionLabel => Localization.Loc.T("profile.version", UpdateService.CurrentVersion);

    /// <summary>Human-readable result of the last manual update check, or empty.</summary>
    public string UpdateStatus
    {
        get => _updateStatus;
        private set
        {
            // HasUpdateStatus derives from the same field, so it is re-raised only when SetField
            // reports an actual change.
            if (SetField(ref _updateStatus, value))
            {
                OnPropertyChanged(nameof(HasUpdateStatus));
            }
        }
    }

    public bool HasUpdateStatus => !string.IsNullOrEmpty(_updateStatus);

    /// <summary>
    /// Startup update probe. Silent on failures so an offline
    /// launch or an unconfigured release feed never interrupts the user.
    /// </summary>
    public async Task AutoCheckForUpdatesAsync()
    {
        // Runs the startup probe ten seconds after it is called, in silent mode, so only a found
        // update shows a dialog.
        await Task.Delay(TimeSpan.FromSeconds(10));
        await CheckForUpdatesAsync(silentWhenUpToDate: true);
    }

    private async Task CheckForUpdatesAsync(bool silentWhenUpToDate)
    {
        // Re-entrancy guard: a call made while a check is still running returns at once, so an
        // auto check and a manual check never stack dialogs. The flag is always cleared in the
        // finally block.
        if (_isCheckingUpdate)
        {
            return;
        }

        _isCheckingUpdate = true;
        UpdateStatus = Localization.Loc.T("update.checking");

        try
        {
            UpdateInfo? update = await _update.CheckAsync();
            // Null from CheckAsync means no newer version is available.
            if (update == null)
            {
                UpdateStatus = Localization.Loc.T("update.up_to_date", UpdateService.CurrentVersion);
                if (!silentWhenUpToDate)
                {
                    MessageBox.Show(UpdateStatus, Localization.Loc.T("app.check_updates"),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return;
            }

            // Notes such as "Fixes" become "\n\nFixes" and are inserted into the prompt; empty or
            // whitespace notes add nothing.
            string notes = string.IsNullOrWhiteSpace(update.Notes) ? "" : "\n\n" + update.Notes;
            MessageBoxResult choice = MessageBox.Show(
                Localization.Loc.T("update.available_message", update.Version, UpdateService.CurrentVersion, notes),
                Localization.Loc.T("app.check_updates"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes, including closing the box, records the found version in
            // the status and stops before downloading.
            if (choice != MessageBoxResult.Yes)
            {
                UpdateStatus = Localization.Loc.T("update.found_cancelled", update.Version);
                return;
            }

            // Progress<T> posts each report to the context it was created on, so UpdateStatus is
            // set there. A fraction of 0.42 formats with P0 as "42%" under an English culture.
            var downloadProgress = new Progress<double>(value =>
                UpdateStatus = Localization.Loc.T("update.downloading", value.ToString("P0")));
            string installerPath = await _update.DownloadAsync(update, downloadProgress);
            UpdateStatus = Localization.Loc.T("update.download_done");

            // Status text from the installer is shown as it arrives, without being passed through
            // localization.
            await _update.InstallAsync(installerPath, new Progress<string>(text => UpdateStatus = text));
        }
        catch (Exception ex)
        {
            // Failures from the check, download or install all end up here. With
            // silentWhenUpToDate true, the error is only written to the status and no warning
            // dialog appears.
            UpdateStatus = Localization.Loc.T("update.failed", ex.Message);
            if (!silentWhenUpToDate)
            {
                MessageBox.Show(UpdateStatus, Localization.Loc.T("app.check_updates"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            _isCheckingUpdate = false;
        }
    }

    // ---- privacy agreement gate -------------------------------------------

    public bool AgreedPrivacy
    {
        get => _agreedPrivacy;
        set
        {
            // A change to either agreement updates CanLogin and both login commands together.
            if (SetField(ref _agreedPrivacy, value))
            {
                RaiseLoginCanExecute();
            }
        }
    }

    public bool AgreedTerms
    {
        get => _agreedTerms;
        set
        {
            if (SetField(ref _agreedTerms, value))
            {
                RaiseLoginCanExecute();
            }
        }
    }

    /// <summary>
    /// Both agreements must be true; it is re-raised by RaiseLoginCanExecute and not by its own
    /// setter.
    /// </summary>
    public bool CanLogin => _agreedPrivacy && _agreedTerms;

    // ---- activation code --------------------------------------------------

    public string ActivationCode
    {
        get => _activationCode;
        set
        {
            // Every real change re-queries ActivateCommand, since its predicate checks this text
            // for whitespace.
            if (SetField(ref _activationCode, value))
            {
                ActivateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    // ---- auth + plan (live mirrors of AccountService) ---------------------

    public bool IsAuthenticated => _account.IsAuthenticated;
    public bool IsLoadingAuth => _account.IsLoadingAuth;
    public bool IsWaitingForBrowser => _account.IsWaitingForBrowser;

    /// <summary>
    /// Localized on each read; it is re-raised when IsWaitingForBrowser changes and again after a
    /// language switch.
    /// </summary>
    public string AuthLoadingHint => _account.IsWaitingForBrowser
        ? Localization.Loc.T("login.waiting_browser")
        : Localization.Loc.T("login.verifying");

    public string AuthError => _account.AuthError;
    public bool HasAuthError => _account.HasAuthError;

    public string UserIdDisplay => _account.UserIdDisplay;

    public bool IsLicensed => _account.IsLicensed;
    public int? TrialDaysLeft => _account.TrialDaysLeft;
    public bool IsRecordingAllowed => _account.IsRecordingAllowed;
    public string StatusLabel => _account.StatusLabel;
    public string StatusDetail => _account.StatusDetail;
    public string BlockReasonText => _account.BlockReasonText;

    public bool IsActivating => _account.IsActivating;
    public string ActivationMessage => _account.ActivationMessage;
    public bool HasActivationMessage => _account.HasActivationMessage;
    public bool ActivationSucceeded => _account.ActivationSucceeded;

    /// <summary>
    /// Reuses the licensed brush for a successful activation and the expired brush for every other
    /// outcome.
    /// </summary>
    public Brush ActivationMessageBrush => _account.ActivationSucceeded ? LicensedBrush : ExpiredBrush;

    // ---- status styling ---------------------------------------------------

    public string StatusKind => _account.Status switch
    {
        LicenseStatusKind.Licensed => "licensed",
        LicenseStatusKind.Trial => "trial",
        LicenseStatusKind.Expired => "expired",
        _ => "unverified",
    };

    /// <summary>
    /// Glyph characters for an icon font. Any status not listed falls back to the last glyph, in
    /// step with StatusKind and StatusBrush.
    /// </summary>
    public string StatusIcon => _account.Status switch
    {
        LicenseStatusKind.Licensed => "\uE73E",   // CheckMark
        LicenseStatusKind.Trial => "\uE823",      // Clock
        LicenseStatusKind.Expired => "\uE72E",    // Lock
        _ => "\uE7BA",                            // ShieldAlert
    };

    /// <summary>
    /// Shares the same fallback case as StatusKind and StatusIcon, so an unlisted status is styled
    /// as unverified in all three.
    /// </summary>
    public Brush StatusBrush => _account.Status switch
    {
        LicenseStatusKind.Licensed => LicensedBrush,
        LicenseStatusKind.Trial => TrialBrush,
        LicenseStatusKind.Expired => ExpiredBrush,
        _ => UnverifiedBrush,
    };

    // ---- change plumbing --------------------------------------------------

    private void OnLanguageChanged(object? sender, EventArgs e) => NotifyAllProperties();

    /// <summary>
    /// Maps each service property name to the view-model properties derived from it; names not
    /// listed are ignored. Some cases also re-query commands whose CanExecute reads the changed
    /// value.
    /// </summary>
    private void OnAccountPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AccountService.IsAuthenticated):
                OnPropertyChanged(nameof(IsAuthenticated));
                break;
            // IsLoadingAuth feeds the login predicates, so the login commands must be re-queried
            // along with the property.
            case nameof(AccountService.IsLoadingAuth):
                OnPropertyChanged(nameof(IsLoadingAuth));
                RaiseLoginCanExecute();
                break;
            case nameof(AccountService.IsWaitingForBrowser):
                OnPropertyChanged(nameof(IsWaitingForBrowser));
                OnPropertyChanged(nameof(AuthLoadingHint));
                break;
            case nameof(AccountService.AuthError):
                OnPropertyChanged(nameof(AuthError));
                OnPropertyChanged(nameof(HasAuthError));
                break;
            case nameof(AccountService.UserIdDisplay):
                OnPropertyChanged(nameof(UserIdDisplay));
                break;
            case nameof(AccountService.IsLicensed):
                OnPropertyChanged(nameof(IsLicensed));
                break;
            case nameof(AccountService.TrialDaysLeft):
                OnPropertyChanged(nameof(TrialDaysLeft));
                break;
            case nameof(AccountService.IsRecordingAllowed):
                // BlockReasonText is re-raised alongside IsRecordingAllowed.
                OnPropertyChanged(nameof(IsRecordingAllowed));
                OnPropertyChanged(nameof(BlockReasonText));
                break;
            case nameof(AccountService.StatusLabel):
                OnPropertyChanged(nameof(StatusLabel));
                break;
            case nameof(AccountService.StatusDetail):
                OnPropertyChanged(nameof(StatusDetail));
                break;
            case nameof(AccountService.Status):
                // Status has no direct mirror; only its three styling projections are re-raised.
                OnPropertyChanged(nameof(StatusKind));
                OnPropertyChanged(nameof(StatusIcon));
                OnPropertyChanged(nameof(StatusBrush));
                break;
            case nameof(AccountService.IsActivating):
                OnPropertyChanged(nameof(IsActivating));
                // IsActivating is part of ActivateCommand's predicate, which disables the button
                // while an activation runs.
                ActivateCommand.RaiseCanExecuteChanged();
                break;
            case nameof(AccountService.ActivationMessage):
                OnPropertyChanged(nameof(ActivationMessage));
                OnPropertyChanged(nameof(HasActivationMessage));
                break;
            case nameof(AccountService.ActivationSucceeded):
                OnPropertyChanged(nameof(ActivationSucceeded));
                OnPropertyChanged(nameof(ActivationMessageBrush));
                break;
        }
    }

    /// <summary>
    /// Called both by the agreement setters and when IsLoadingAuth changes, since these are the
    /// inputs the login predicates read.
    /// </summary>
    private void RaiseLoginCanExecute()
    {
        OnPropertyChanged(nameof(CanLogin));
        LoginAppleCommand.RaiseCanExecuteChanged();
        LoginGoogleCommand.RaiseCanExecuteChanged();
    }

    private static Brush Freeze(string hex)
    {
        // ConvertFromString returns an object that is cast to Color; a string it cannot parse
        // throws while the static fields are initialized.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}

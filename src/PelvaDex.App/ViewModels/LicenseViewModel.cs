/*
 * Lets the user enter an email and licence key, activates it through the main view model's licence
 * object and reports the outcome in ResultText and ResultOk. The status title and text are
 * computed from the current licence check on each read, so Activate raises change notifications
 * for them itself. A separate command opens subscription management, using IsOpeningManage as a
 * busy flag.
 */
using System.Threading.Tasks;
using PelvaDex.Core.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PelvaDex.App.ViewModels;

/// <summary>
/// The screen where the buyer enters their email and licence key.
/// </summary>
public partial class LicenseViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;

    public LicenseViewModel(MainWindowViewModel main)
    {
        _main = main;
        // A missing stored email becomes an empty string, so Activate stays disabled until one is
        // typed.
        Email = main.License.Email ?? "";
    }

    /// <summary>
    /// Each edit to Email or Key re-checks CanActivate, enabling or disabling the Activate command.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    public partial string Email { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    public partial string Key { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProblem))]
    public partial string? ResultText { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProblem))]
    public partial bool ResultOk { get; set; }

    /// <summary>True when the last result was a problem, so the status colour stays right.</summary>
    public bool HasProblem => ResultText != null && !ResultOk;

    public bool IsLicensed => _main.IsLicensed;

    /// <summary>
    /// A valid check wins over an expired one; a null check or any other status falls through to
    /// the not-activated title.
    /// </summary>
    public string StatusTitle =>
        _main.License.Current is { IsValid: true } ? "PelvaDex is activated" :
        _main.License.Current is { Status: LicenseStatus.Expired } ? "Your licence has expired" :
        "PelvaDex isn't activated yet";

    public string StatusText
    {
        get
        {
            var check = _main.License.Current;
            // This also covers a null check, since neither property pattern matches null.
            if (check is not ({ IsValid: true } or { Status: LicenseStatus.Expired }))
            {
                return "Enter the email address and licence key you were sent. Until then you can open and look " +
                       "through projects, but not start new ones or approve.";
            }

            return check is { IsValid: true }
                ? $"Licensed to {_main.License.Email} until {check.Expires:d MMMM yyyy} " +
                  $"({_main.License.DaysLeft:N0} days left). Enter a new key to renew."
                : $"The licence for {_main.License.Email} ended on {check.Expires:d MMMM yyyy}. Enter a new " +
                  "key to keep starting projects and approving.";
        }
    }

    private bool CanActivate => !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrWhiteSpace(Key);

    [RelayCommand] private void OpenAgreement() => MainWindowViewModel.OpenAgreementPage();

    [RelayCommand] private void GetHelp() => MainWindowViewModel.OpenHelpPage();

    /// <summary>
    /// Whether a licence key is stored, so there is a subscription to manage.
    /// </summary>
    public bool CanManage => _main.License.Key != null;

    [ObservableProperty]
    public partial bool IsOpeningManage { get; set; }

    [RelayCommand]
    private async Task ManageSubscription()
    {
        // The earlier result is cleared so a stale message isn't shown while the page opens.
        IsOpeningManage = true;
        ResultText = null;
        ResultOk = false;
        try
        {
            var problem = await _main.ManageSubscriptionAsync();
            // A null return means no problem, and no message is shown.
            if (problem != null)
            {
                ResultOk = false;
                ResultText = problem;
            }
        }
        finally { IsOpeningManage = false; }
    }

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private void Activate()
    {
        var check = _main.License.Activate(Email, Key);
        ResultOk = check.IsValid;
        ResultText = check.IsValid
            ? $"Activated. Licensed until {check.Expires:d MMMM yyyy}."
            : check.Message + ".";
        if (check.IsValid)
        {
            // The key is cleared only on success, so a rejected key stays in the box to be
            // corrected.
            Key = "";
        }

        // The licence may have changed, so tell everything that depends on it.
        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(StatusTitle));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(CanManage));
    }
}

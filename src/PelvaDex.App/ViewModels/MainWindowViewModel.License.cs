using CommunityToolkit.Mvvm.Input;

namespace PelvaDex.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>Makes the licence manager; a shell may replace it with its own.</summary>
    public static Func<Core.Licensing.LicenseManager> CreateLicense { get; set; } = () => new Core.Licensing.LicenseManager();

    /// <summary>The one trial and licence, shared by every page.</summary>
    public Core.Licensing.LicenseManager License { get; }

    public bool IsLicensed => License.IsLicensed;

    /// <summary>What the title bar shows: a small badge so the trial countdown
    /// is never a surprise. Days are day-based: expiry means the end of that
    /// calendar day, not a time of day ticking down.</summary>
    public string LicenseBadge => License.DaysLeft switch
    {
        null => License.Current is { Status: Core.Licensing.LicenseStatus.Expired } ? "Licence expired · Renew" : "Activate PelvaDex",
        > 14 => $"Licensed · {License.Current!.Expires:d MMM yyyy}",
        1 => "Licence ends today",
        var days => $"Licence ends in {days} days",
    };

    /// <summary>True when the badge should stand out: an expiring trial or an expired licence.</summary>
    public bool LicenseNeedsAttention => License.DaysLeft is null or <= 14;

    public bool IsLicenseActive => CurrentPage is LicenseViewModel;

    /// <summary>
    /// Disabled whenever CanNavigate says the current page can't be left.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanNavigate))]
    public void ShowLicense() => CurrentPage = new LicenseViewModel(this);

    /// <summary>
    /// Every property here that reads License is computed with no backing field, so the view only
    /// sees a licence change when these names are raised.
    /// </summary>
    private void OnLicenseChanged()
    {
        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(LicenseBadge));
        OnPropertyChanged(nameof(LicenseNeedsAttention));
        ApplyUsage(); // the banner hides once licensed, and returns if a licence lapses
    }

    /// <summary>True until this person has answered the licence agreement.</summary>
    public bool NeedsAgreement => Settings.AcceptedAgreementVersion != "2026-12-01";

    /// <summary>When the agreement was last updated, for the opening notice.</summary>
    public static string AgreementUpdated => Core.Licensing.LicenceAgreement.UpdatedText;

    /// <summary>
    /// Must write the same version string NeedsAgreement compares against; if the two differ, the
    /// agreement is asked for again on every start.
    /// </summary>
    [RelayCommand]
    public void AcceptAgreement() => SaveSettings(Settings with { AcceptedAgreementVersion = "2026-12-01" });

    /// <summary>
    /// Declining saves nothing, so the same question returns at the next start.
    /// </summary>
    [RelayCommand]
    private void DeclineAgreement() => Exit();

    [RelayCommand]
    private void OpenAgreement() => OpenAgreementPage();

    public static void OpenAgreementPage() => OpenWebPage("https://drasanix.com/licence-agreement");

    /// <summary>Where to get help.</summary>
    public const string HelpUrl = "https://drasanix.com/pelvadex/help#help";

    /// <summary>The written guide.</summary>
    public const string GuideUrl = "https://drasanix.com/pelvadex/help";

    /// <summary>The privacy page, linked from the usage question.</summary>
    public const string PrivacyUrl = "https://drasanix.com/pelvadex/privacy";

    [RelayCommand]
    private void GetHelp() => OpenHelpPage();

    [RelayCommand]
    private void OpenGuide() => OpenWebPage(GuideUrl);

    public static void OpenHelpPage() => OpenWebPage(HelpUrl);

    /// <summary>
    /// Every link in this class opens through DesktopShell.OpenUrl.
    /// </summary>
    internal static void OpenWebPage(string url) =>
        Core.Platform.DesktopShell.OpenUrl(url);
}

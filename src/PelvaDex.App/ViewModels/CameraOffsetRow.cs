/*
 * Holds one camera body's fixed identity and label text, plus a nullable clock offset the user
 * edits; the grouping settings screen builds these rows and reads the offsets back on Apply.
 */
using PelvaDex.Core.Projects;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaDex.App.ViewModels;

/// <summary>One camera body's editable shift, for Project settings.</summary>
public partial class CameraOffsetRow : ViewModelBase
{
    public CameraOffsetRow(CameraBody body, double offsetSeconds)
    {
        CameraKey = body.CameraKey;
        Model = body.Model;
        Detail = (body.Serial is not null ? $"Serial {body.Serial}" : "No serial recorded")
               + $" · {body.ImageCount:N0} photos";
        // A body with no stored offset arrives as 0 and shows as 0 rather than blank.
        OffsetSeconds = (decimal?)offsetSeconds;
    }

    public string CameraKey { get; }
    public string Model { get; }
    public string Detail { get; }

    /// <summary>The correction in seconds. Null clears it.</summary>
    [ObservableProperty] public partial decimal? OffsetSeconds { get; set; }
}

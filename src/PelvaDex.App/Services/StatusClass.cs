namespace PelvaDex.App.Services;

/// <summary>The style class that marks the culling menu entry matching the photo's colour.</summary>
public static class StatusClass
{
    /// <summary>Set on the entry whose status the photo has now.</summary>
    public const string Current = "current";
}

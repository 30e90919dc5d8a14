namespace PelvaDex.App.ViewModels;

/// <summary>One remembered project for the Start screen, and whether its folder is still there.</summary>
public sealed record RecentProjectItem(string Root, string Name, bool Exists);

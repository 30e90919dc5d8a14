using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelvaDex.App.Services;

/// <summary>The file and folder pickers the view models ask for; each returns null (or nothing) when cancelled.</summary>
public interface IDialogService
{
    /// <summary>One folder, starting in <paramref name="startFolder"/> when it exists.</summary>
    Task<string?> PickFolderAsync(string title, string? startFolder = null);

    /// <summary>One file matching the patterns, starting in <paramref name="startFolder"/> when it exists.</summary>
    Task<string?> PickFileAsync(string title, string fileTypeName, IReadOnlyList<string> patterns, string? startFolder = null);

    /// <summary>Any number of files matching the patterns.</summary>
    Task<IReadOnlyList<string>> PickFilesAsync(string title, string fileTypeName, IReadOnlyList<string> patterns);
}

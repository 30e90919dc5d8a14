/*
 * Opens Avalonia's storage pickers through whatever TopLevel the injected function returns at the
 * moment of each call, and turns the chosen items into local file-system paths. Each picker gives
 * back null, or an empty list, when there is no TopLevel or storage provider or when nothing is
 * picked. The single-item pickers start in the given folder only when that folder exists on disk.
 * The multi-file picker takes no start folder and adds an all-files filter after the named one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using System.Threading.Tasks;

namespace PelvaDex.App.Services;

/// <summary>Avalonia's own folder and file pickers, which suggest (and navigate to) a starting place.</summary>
public sealed class DialogService(Func<TopLevel?> topLevel) : IDialogService
{
    public async Task<string?> PickFolderAsync(string title, string? startFolder = null)
    {
        // The function is called on every pick rather than once in the constructor, so the
        // TopLevel used is the one current at that moment.
        var storage = topLevel()?.StorageProvider;
        if (storage == null) return null;
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = await TryGetFolder(storage, startFolder),
        });
        // TryGetLocalPath gives null for an item with no local path, so null here means either a
        // cancelled picker or a folder that is not on the local file system.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    public async Task<string?> PickFileAsync(string title, string fileTypeName, IReadOnlyList<string> patterns, string? startFolder = null)
    {
        var storage = topLevel()?.StorageProvider;
        if (storage == null) return null;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [FileType(fileTypeName, patterns)],
            SuggestedStartLocation = await TryGetFolder(storage, startFolder),
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> PickFilesAsync(string title, string fileTypeName, IReadOnlyList<string> patterns)
    {
        var storage = topLevel()?.StorageProvider;
        // An empty array rather than null, so callers can loop over the result without a null
        // check.
        if (storage == null) return Array.Empty<string>();
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType(fileTypeName) { Patterns = patterns },
                FilePickerFileTypes.All,
            ],
        });
        // OfType<string> drops items whose local path is null, so the list can be shorter than the
        // selection.
        return files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
    }

    static FilePickerFileType FileType(string name, IReadOnlyList<string> patterns)
    {
        var type = new FilePickerFileType(name) { Patterns = patterns };
        // Contains is an exact, case-sensitive match: patterns ["*.app"] get the bundle identifier
        // below, while ["*.APP"] or ["*.exe"] return the type unchanged.
        if (!patterns.Contains("*.app")) return type;
        // A bundle is a folder to the picker unless it is told it is an application bundle.
        type.AppleUniformTypeIdentifiers = ["com.apple.application-bundle"];
        return type;
    }

    /// <summary>The folder a picker starts in, when the path is given and exists.</summary>
    static async Task<IStorageFolder?> TryGetFolder(IStorageProvider storage, string? path) =>
        string.IsNullOrWhiteSpace(path) || !Directory.Exists(path) ? null
            : await storage.TryGetFolderFromPathAsync(path);
}

using System.Text.Json;
using PelvaDex.Core.Settings;

namespace PelvaDex.Core.Projects;

/// <summary>A project can't be opened or made; the message says why in plain words.</summary>
public sealed class ProjectException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>One open project: its details, its folders and its database.</summary>
public sealed class Project : IDisposable
{
    internal const string InfoKey = "project.info";

    internal Project(ProjectInfo info, ProjectPaths paths, ProjectDatabase database)
    {
        Info = info;
        Paths = paths;
        Database = database;
    }

    public ProjectInfo Info { get; private set; }
    public ProjectPaths Paths { get; }
    public ProjectDatabase Database { get; }

    /// <summary>Saves new thresholds for this project.</summary>
    public void UpdateThresholds(ProjectThresholds thresholds)
    {
        Info = Info with { Thresholds = thresholds };
        Database.SetState(InfoKey, JsonSerializer.Serialize(Info));
    }

    public void Dispose() => Database.Dispose();
}

/// <summary>Opens existing project folders and makes new ones.</summary>
public sealed class ProjectService
{
    public Project Open(string root)
    {
        var paths = new ProjectPaths(Path.GetFullPath(root));
        if (!ProjectPaths.IsProject(paths.Root))
            throw new ProjectException($"\"{paths.Root}\" isn't a PelvaDex project: it has no {ProjectPaths.DataFolderName} folder with a project database.");
        ProjectDatabase? database = null;
        try
        {
            database = new ProjectDatabase(paths.Database);
            var info = database.GetState(Project.InfoKey) is { } json ? JsonSerializer.Deserialize<ProjectInfo>(json) : null;
            return new Project(info ?? throw new ProjectException($"The project in \"{paths.Root}\" has lost its details."), paths, database);
        }
        catch (Exception e) when (e is JsonException or ProjectException or Microsoft.Data.Sqlite.SqliteException)
        {
            database?.Dispose();
            throw e as ProjectException ?? new ProjectException($"The project in \"{paths.Root}\" has {(e is JsonException ? "damaged details" : "a damaged database")}.", e);
        }
    }

    /// <summary>Makes the project folder with Images, Catalog and the app's data folder in it.</summary>
    public Project Create(string root, string shootName, ProjectType type, DateOnly shootDate)
    {
        var paths = new ProjectPaths(Path.GetFullPath(root));
        if (Directory.Exists(paths.Root) || File.Exists(paths.Root))
            throw new ProjectException($"A folder called \"{Path.GetFileName(paths.Root)}\" already exists there. Choose another name or date.");
        Directory.CreateDirectory(paths.Images);
        Directory.CreateDirectory(paths.Catalog);
        Directory.CreateDirectory(paths.Cache);
        var info = new ProjectInfo
        {
            Id = Guid.NewGuid(),
            ShootName = shootName.Trim(),
            ProjectTypeName = type.Name,
            ShootDate = shootDate,
            CreatedAt = DateTimeOffset.Now,
            Thresholds = type.Thresholds,
        };
        var database = new ProjectDatabase(paths.Database);
        database.SetState(Project.InfoKey, JsonSerializer.Serialize(info));
        return new Project(info, paths, database);
    }
}

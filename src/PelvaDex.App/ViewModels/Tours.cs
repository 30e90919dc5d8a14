/*
 * Holds the guided-tour content: a welcome tour, plus one tour for each screen, chosen by the
 * runtime type of that screen's view model. Each step names the control it points at by a string
 * Target; a step with a null Target is shown without an anchor. Both members are
 * expression-bodied, so every read builds fresh lists. The steps that embed AppPlatform text, such
 * as the undo shortcut or the rejects folder, therefore pick up a change to AppPlatform.IsMac on
 * the next call.
 */
using System.Collections.Generic;
using PelvaDex.App.Services;

namespace PelvaDex.App.ViewModels;

/// <summary>One step of a screen's guided tour. Target names the control the step points at;
/// a step with no Target is not anchored to a control.</summary>
public sealed record TourStep(string? Target, string Title, string Body);

/// <summary>The app's tours, keyed by screen.</summary>
public static class Tours
{
    /// <summary>
    /// The id for the Welcome tour. For never returns it, because Welcome is read through its own
    /// property rather than matched to a page.
    /// </summary>
    public const string WelcomeId = "welcome";

    /// <summary>
    /// Only the first step has a null Target, so it appears unanchored; the others point at the
    /// navigation controls.
    /// </summary>
    public static IReadOnlyList<TourStep> Welcome =>
    [
        new(null, "Welcome to PelvaDex", "A quick look around. Skip it any time: Tour of this screen, at the bottom of the menu, shows each screen's tour again."),
        new("nav-new", "Start here", "New project makes a folder for the shoot and brings the photos in from a memory card or a folder."),
        new("nav-settings", "Settings", "Where your shoots go, Lightroom Classic, how strict the sharpness checks are, and your accent colour."),
        new("nav-help", "Help and videos", "The guide, with a short video for every step. Questions go in the form at the bottom of it."),
        new("nav-tour", "Tours", "Each screen shows a short tour the first time you open it. This button shows it again."),
    ];

    /// <summary>
    /// Matches the page's runtime type, and the id returned need not echo the type's name: a
    /// ProjectViewModel gets "import". A null page or an unlisted type falls to the discard and
    /// yields null, meaning the screen has no tour. For example, a CullViewModel yields ("cull",
    /// six steps), and its keys step reads "Ctrl+Z undoes anything" on Windows or "⌘Z undoes
    /// anything" on a Mac.
    /// </summary>
    public static (string Id, IReadOnlyList<TourStep> Steps)? For(ViewModelBase page) => page switch
    {
        HomeViewModel => ("home",
        [
            new("home-new", "New project", "Every shoot gets its own project: a folder with the photos, a catalog folder and PelvaDex's notes."),
            new("home-open", "Open a project", "Pick up a shoot exactly where you left off: the screen, the photo and every colour."),
            new("home-recent", "Recent projects", "Your latest shoots, one click away."),
        ]),
        NewProjectViewModel => ("new-project",
        [
            new("np-name", "Name the shoot", "The name and date make the folder's name, so shoots sort in order."),
            new("np-type", "Project type", "Wedding, Portraits or Headshot: each sets how strict the sharpness checks are and how shots are grouped."),
            new("np-create", "Create", "Makes the folders, then takes you to bring the photos in."),
        ]),
        ProjectViewModel => ("import",
        [
            new("imp-drop", "Drop photos here", "Drag photos or a folder from Explorer or Finder, or use Add files and Add folder. Every copy is checked against the original."),
            new("imp-card", "From a memory card", "Put the card in and choose it here. Photos already in the project are skipped, so you can copy again safely."),
            new("imp-manual", "Copied them yourself?", "Put the photos in the project's Images folder, then click Images are ready."),
            new("imp-ready", "Ready to cull", "While you start culling, PelvaDex builds previews and checks faces and focus in the background."),
        ]),
        CullViewModel => ("cull",
        [
            new("cull-groups", "Groups of similar shots", "Bursts and poses are grouped. The auto cull has already picked the best of each: green pick, blue similar, red reject."),
            new("cull-keys", "Cull with the keys", $"P picks, B marks similar, X rejects, arrows move. {AppPlatform.Undo} undoes anything. Enter opens the photo large."),
            new("cull-filters", "Filters", "Show only picks, similar, rejects, shots you haven't looked at, or the sharp ones. Click more than one to combine them."),
            new("cull-autocull", "Auto cull", "Run the auto cull again after changing settings. Your own colours are kept unless you choose to start over."),
            new("cull-grouping", "Grouping", "Change how far apart shots can be and how alike, or fix a camera whose clock was out."),
            new("cull-views", "Groups, grid or large", "Switch between the groups, a plain grid and one photo large, with its faces, focus and histogram."),
        ]),
        ApproveViewModel => ("approve",
        [
            new("app-counts", "What happens", $"Picks go to Lightroom flagged as picks. Rejects move to {AppPlatform.RejectsFolder}; nothing is ever deleted."),
            new("app-approve", "Approve", "Moves the rejects, writes the list of picks and opens them for editing. Undo approval puts every photo back."),
        ]),
        SettingsViewModel => ("settings",
        [
            new("set-folders", "Project folders", "Where new shoots go and how their folders are named."),
            new("set-approve", "After Approve", "Your Lightroom Classic and template catalog, and whether Approve opens the picks for you."),
            new("set-types", "Project types", "How strict each type is about sharpness, and how shots are grouped."),
            new("set-learning", "Learning", "PelvaDex learns which frames you prefer, on this computer only."),
        ]),
        _ => null,
    };
}

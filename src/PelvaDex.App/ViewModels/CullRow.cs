/*
 * Immutable record holding the item view models laid out together as one row.
 */
using System.Collections.Generic;

namespace PelvaDex.App.ViewModels;

public sealed record CullRow(IReadOnlyList<CullItemViewModel> Items);

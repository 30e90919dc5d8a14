using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaDex.App.ViewModels;

public sealed record CullRow(IReadOnlyList<CullItemViewModel> Items);

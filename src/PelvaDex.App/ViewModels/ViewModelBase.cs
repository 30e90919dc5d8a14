using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaDex.App.ViewModels;

/// <summary>The base of every screen's view model.</summary>
public abstract class ViewModelBase : ObservableObject
{
}

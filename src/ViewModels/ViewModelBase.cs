/*
 * Shared base giving view models the toolkit's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelbeTia.ViewModels;

public class ViewModelBase : ObservableObject
{
}

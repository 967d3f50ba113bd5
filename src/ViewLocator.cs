using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using VelbeTia.ViewModels;

namespace VelbeTia;

public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        // The view is found by name, e.g. VelbeTia.ViewModels.MainViewModel becomes
        // VelbeTia.Views.MainView, and every "ViewModel" in the full name is replaced.
        var name = param.GetType().FullName?.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = name is null ? null : Type.GetType(name);

        if (type != null)
        {
            // The view type must have a public parameterless constructor.
            return (Control)Activator.CreateInstance(type)!;
        }
        return new TextBlock { Text = "Not Found: " + param };
    }

    /// <summary>
    /// Only ViewModelBase instances are built by this template.
    /// </summary>
    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}

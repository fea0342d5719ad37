using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System;

namespace Ralnelor.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();

    private static async void OpenLink(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { Tag: string target } ||
            !Uri.TryCreate(target, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
            return;

        var launcher = TopLevel.GetTopLevel(sender as Control)?.Launcher;
        if (launcher is not null)
            await launcher.LaunchUriAsync(uri);
    }
}

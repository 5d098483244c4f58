using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GalvaLia.ManagementUI.Services;

/// <summary>The confirmation asked before an action that changes the machine or the record.</summary>
public static class Dialogs
{
    /// <summary>True only when the user pressed the action's own button; Cancel is the default.</summary>
    public static async Task<bool> ConfirmAsync(XamlRoot root, string title, string body, string label)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = label,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}

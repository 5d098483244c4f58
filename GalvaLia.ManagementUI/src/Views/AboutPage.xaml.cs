/*
 * Shows the running assembly's version on the About page, or a fixed "development build" label
 * when that version is null.
 */
using System.Reflection;

using Microsoft.UI.Xaml.Controls;

namespace GalvaLia.ManagementUI.Views;

public sealed partial class AboutPage : Page
{
    public AboutPage()
    {
        this.InitializeComponent();
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        BuildLine.Text = $"GalvaLia Management - version {v?.ToString() ?? "development build"}. "
            + "On-device, offline. Nothing on this page is sent anywhere.";
    }
}

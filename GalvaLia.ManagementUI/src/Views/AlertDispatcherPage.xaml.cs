/*
 * Code-behind that only loads the page's XAML and adds no logic of its own.
 */
using GalvaLia.ManagementUI.Services;
using Microsoft.UI.Xaml.Controls;

namespace GalvaLia.ManagementUI.Views;

public sealed partial class AlertDispatcherPage : Page
{
    public AlertDispatcherPage() => this.InitializeComponent();
}

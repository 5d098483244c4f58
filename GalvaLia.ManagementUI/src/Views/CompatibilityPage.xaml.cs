/*
 * Fills the compatibility page from OsCompatService. The static matrix is bound once, then Refresh
 * shows the current OS and one non-closable warning bar for each advisory that applies.
 */
using GalvaLia.ManagementUI.Services;

using Microsoft.UI.Xaml.Controls;

namespace GalvaLia.ManagementUI.Views;

public sealed partial class CompatibilityPage : Page
{
    public CompatibilityPage()
    {
        this.InitializeComponent();
        Matrix.ItemsSource = OsCompatService.Matrix;
        Refresh();
    }

    private void Refresh()
    {
        var st = AppState.Current;
        OsLine.Text = st.Os.Display;

        // Clearing first stops repeated Refresh calls from stacking duplicate bars.
        AdvisoryStack.Children.Clear();
        foreach (string advice in OsCompatService.Advisories(st.EffectiveIsWin11))
            AdvisoryStack.Children.Add(new InfoBar
            {
                IsClosable = false,
                IsOpen = true,
                Severity = InfoBarSeverity.Warning,
                Message = advice,
            });
    }
}

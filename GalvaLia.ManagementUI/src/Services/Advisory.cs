using Microsoft.UI.Xaml.Controls;

namespace GalvaLia.ManagementUI.Services;

/// <summary>Puts the advisories for the running Windows on a page's info bar, or closes it when there are none.</summary>
public static class Advisory
{
    public static void Apply(InfoBar bar)
    {
        var advisories = OsCompatService.Advisories(AppState.Current.EffectiveIsWin11);
        bar.Severity = InfoBarSeverity.Warning;
        bar.Message = string.Join(Environment.NewLine, advisories);
        bar.IsOpen = advisories.Count > 0;
    }
}

/*
 * Holds one kind's count and percentage share, joined into a single display string.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using GalvaLia.ManagementUI.Services;

namespace GalvaLia.ManagementUI.Models;

public sealed class KindShare
{
    public string Kind { get; init; } = "";

    public long Count { get; init; }

    public double Percent { get; init; }

    /// <summary>
    /// Count 1234 with Percent 12.6 prints "1,234 (13%)" under an English culture.
    /// </summary>
    public string CountText => $"{Count:N0} ({Percent:F0}%)";
}

using System;
using GalvaLia.ManagementUI.Services;

namespace GalvaLia.ManagementUI.Models;

/// <summary>
/// One detection inside an open burst. <c>Shown</c> says whether the row is displayed.
/// </summary>
public sealed record BurstItem(
    string Id,
    string RuleName,
    string Directory,
    string Response,
    DateTimeOffset Observed,
    bool GroupOpen,
    bool Stopped,
    bool Shown = true);

namespace GalvaLia.ManagementUI.Models;

/// <summary>
/// Which lines the window's footer has - the one place this lives, so the
/// arrangement the user sees is tested rather than asserted in a comment.
/// </summary>
public static class FooterText
{
    /// <summary>
    /// The protection block - <paramref name="badge"/> and, where one exists,
    /// the OS line beneath it. One block, not two positions.
    /// </summary>
    public static string Folded(string badge, string os)
    {
        // Only the badge is required; a null or whitespace-only OS line folds away and the badge
        // stands alone.
        ArgumentNullException.ThrowIfNull(badge);

        // Example: badge "Protected" with os "Windows 11" gives two lines joined by the platform
        // newline.
        return string.IsNullOrWhiteSpace(os)
            ? badge
            : badge + Environment.NewLine + os;
    }
}

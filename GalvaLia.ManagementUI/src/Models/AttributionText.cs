namespace GalvaLia.ManagementUI.Models;

/// <summary>
/// The sentence about the rules behind every detection and their licensing, kept in one place
/// so every page that shows it uses the same wording.
/// </summary>
public static class AttributionText
{
    /// <param name="ruleCensus">Census of the loaded Sigma rule set, shown as given.</param>
    /// <param name="sigmaHqAuthors">Distinct authors across the bundled SigmaHQ YAML.</param>
    /// <param name="localRules">Number of GalvaLia's own local rules.</param>
    /// <param name="yaraCensus">Census of the loaded YARA set, shown as given.</param>
    /// <param name="yaraAuthors">Distinct YARA Forge authors.</param>
    public static string For(string ruleCensus, int sigmaHqAuthors, int localRules,
        string? yaraCensus, int yaraAuthors)
    {
        // Zero local rules adds nothing to the sentence; one takes the singular, so no sentence
        // reads "1 rules".
        string local = localRules switch
        {
            0 => "",
            1 => " and 1 GalvaLia local rule",
            _ => $" and {localRules} GalvaLia local rules",
        };

        // A null yaraCensus interpolates as nothing, leaving empty parentheses; the author counts
        // always show as given, even zero.
        string text =
            $"Detections are produced by curated SigmaHQ rules written by {sigmaHqAuthors} authors{local} " +
            $"({ruleCensus}), YARA Forge rules ({yaraCensus}) written by {yaraAuthors} authors under BSD, MIT, " +
            "Apache 2.0 and DRL 1.1 licences, and ClamAV signatures. The author of each matching rule is shown with the match, as Detection Rule License 1.1 requires.";
        return text;
    }
}

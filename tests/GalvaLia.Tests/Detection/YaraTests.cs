/*
 * Compiles the shipped YARA rule file and scans a binary file, a text file that quotes a tool
 * string, an in-memory buffer and the rule file itself. The scanner returns detections with
 * severity, matched fields and references. ScanFileWithOutcome also says why a file did or did not
 * match. The second test shows a rule set that partly fails to compile still loads its good rules
 * and lists each failure by rule name and error.
 */
using System.Text;
using GalvaLia.Detection.Abstractions;
using GalvaLia.Detection.Yara;
using Xunit;

namespace GalvaLia.Tests.Detection;

/// <summary>Runs through the yara_x_capi stand-in built by scripts/setup.sh.</summary>
public class YaraTests
{
    /// <summary>
    /// Resolved through ContentRoot at type load, so a missing content folder fails this whole
    /// class.
    /// </summary>
    static readonly string RuleFile = Path.Combine(ContentRoot.Path, "yara-rules", "aegis-yara-core.yar");

    [Fact]
    public void YaraMatchesAFileAndABufferAndSkipsItsOwnRuleFile()
    {
        using var scanner = new YaraScanner(YaraRuleSet.Load(RuleFile));
        Assert.True(scanner.IsAvailable);
        Assert.Empty(scanner.Rules.Failed);

        var file = Path.Combine(Directory.CreateTempSubdirectory("galvalia-yara").FullName, "tool.bin");
        // An MZ header, two bytes, the tool string and a trailing zero make binary-looking
        // content, reported at High.
        File.WriteAllBytes(file, [0x4D, 0x5A, 0, 1, .. Encoding.ASCII.GetBytes("Sekurlsa::LogonPasswords"), 0]);
        var verdict = scanner.ScanFileWithOutcome(file);
        Assert.Equal(YaraFileOutcome.Matched, verdict.Outcome);
        var hit = Assert.Single(verdict.Hits);
        Assert.Equal("HKTL_Mimikatz_Strings", hit.RuleName);
        Assert.Equal(DetectionSeverity.High, hit.Severity);
        Assert.Equal(file, hit.MatchedFields["TargetFilename"]);
        Assert.Contains("https://attack.mitre.org/software/S0002/", hit.References);

        var notes = Path.ChangeExtension(file, ".txt");
        File.WriteAllText(notes, "analyst notes: the attacker ran sekurlsa::logonpasswords");
        var quoted = Assert.Single(scanner.ScanFile(notes));
        // The same tool string inside plain prose is reported at Medium with a Quotation field,
        // unlike the High hit on the binary file.
        Assert.Equal((DetectionSeverity.Medium, true), (quoted.Severity, quoted.MatchedFields.ContainsKey("Quotation")));

        // Encoding.Unicode is UTF-16LE, so the buffer holds the lower-cased marker as wide
        // characters.
        var buffer = Encoding.Unicode.GetBytes("memory " + ClamAvTests.Marker.ToLowerInvariant());
        Assert.Equal("GalvaLia_Test_Marker", Assert.Single(scanner.Scan(buffer, buffer.Length, "pid 42", "MemoryOf")).RuleName);
        // Three arbitrary bytes match no rule.
        Assert.Empty(scanner.Scan([1, 2, 3], 3, "pid 43", "MemoryOf"));

        // Scanning the scanner's own rule file gives the OwnRules outcome.
        Assert.Equal(YaraFileOutcome.OwnRules, scanner.ScanFileWithOutcome(RuleFile).Outcome);
    }

    [Fact]
    public void ARuleThatDoesNotCompileIsReportedAndTheRestLoad()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("galvalia-yara-bad").FullName, "rules.yar");
        // Bad's condition names $b, which it never declares, so only Good compiles: Declared 2,
        // Compiled 1.
        File.WriteAllText(file, """
            rule Bad { strings: $a = "x" condition: $b }
            rule Good : demo { meta: author = "me" score = 40 strings: $h = { 4D 5A ?? 00 } condition: all of them }
            """);
        using var rules = YaraRuleSet.Load(file);
        Assert.Equal((2, 1), (rules.Declared, rules.Compiled));
        var failure = Assert.Single(rules.Failed);
        Assert.Equal("Bad", failure.Rule);
        Assert.Contains("$b", failure.Error);
        // Catalog keys take the form namespace:rule, and a rule declared without a namespace sits
        // under "default".
        var good = rules.Catalog["default:Good"];
        Assert.Equal(("me", 40), (good.Author, good.Score));

        using var scanner = new YaraScanner(rules);
        var hit = Assert.Single(scanner.Scan([0x4D, 0x5A, 0x90, 0x00], 4, "x.bin"));
        // Good carries meta score 40, and its hit comes out at Medium severity.
        Assert.Equal(DetectionSeverity.Medium, hit.Severity);
    }
}

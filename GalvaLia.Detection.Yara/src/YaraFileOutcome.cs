namespace GalvaLia.Detection.Yara;

/// <summary>The outcome of a YARA scan of one file.</summary>
public enum YaraFileOutcome
{
    /// <summary>Scanned, no rule matched.</summary>
    Clean,

    /// <summary>At least one rule matched.</summary>
    Matched,

    /// <summary>The file is one of the program's own rule files.</summary>
    OwnRules,

    /// <summary>Under a volume or directory the administrator excluded from file scanning.</summary>
    Excluded,

    /// <summary>Gone between discovery and read.</summary>
    Absent,

    /// <summary>Too large to scan.</summary>
    TooLarge,

    /// <summary>The engine never examined it for another reason — I/O failure or a scan error on a readable file.</summary>
    NoVerdict,
}

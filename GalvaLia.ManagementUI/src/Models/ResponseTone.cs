namespace GalvaLia.ManagementUI.Models;

/// <summary>How a detection's response reads: nothing done, something done, or an attempt that failed.</summary>
public enum ResponseTone
{
    Neutral,
    Positive,
    Negative,
}

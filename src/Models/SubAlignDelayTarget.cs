namespace MineLix.Models;

/// <summary>Channel that receives the recommended FULL/SUB alignment delay.</summary>
public enum SubAlignDelayTarget
{
    Full,
    Sub
}

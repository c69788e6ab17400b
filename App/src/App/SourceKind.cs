namespace App;

/// <summary>Which program a log source belongs to.</summary>
public enum SourceKind
{
    Program,
    Relay,
    Atas,
    Mt4,
    Mt5
}

namespace App;

/// <summary>Kind of an install destination.</summary>
public enum TargetKind
{
    AtasIndicator,
    AtasXIndicator,
    AtasBridge,
    MT4,
    MT5,
    Custom,
    Other
}

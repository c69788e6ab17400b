/*
 * Holds the fields ParseTestMessage reads from one test line. Positions stays -1 and Missing stays
 * empty when absent.
 */
using System.Collections.Generic;

namespace LayoutAudit;

/// <summary>
/// Parsed `CTB_TEST` probe result.
/// </summary>
public sealed class TestResult
{
    public bool Ok;
    public string Stage = "";
    public string Error = "";
    public string Account = "";
    public int Symbols;
    public int Positions = -1;
    public readonly List<string> Missing = [];
    public long Ms;
}

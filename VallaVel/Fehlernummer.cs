/*
 * Error codes of the core, grouped by their leading digit into five series.
 */
namespace VallaVel;

/// <summary>
/// Die Fehlercodes des Kerns.
/// </summary>
public enum Fehlernummer
{
    D1001, D1002, D1003, D1004, D1005, D1006,
    D2001, D2002, D2003,
    D3001, D3002, D3003, D3004,
    D4001, D4002, D4003, D4004, D4005,
    D5001,
}

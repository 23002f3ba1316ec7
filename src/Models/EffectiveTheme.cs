namespace zensaRix.Models;

/// <summary>
/// The theme actually applied once Auto has been resolved against Windows.
/// </summary>
public enum EffectiveTheme
{
    Light,
    Dark
}

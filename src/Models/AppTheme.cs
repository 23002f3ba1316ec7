namespace zensaRix.Models;

/// <summary>
/// The theme the user picks; Auto, the default, follows the Windows app theme.
/// </summary>
public enum AppTheme
{
    Auto,
    Light,
    Dark
}

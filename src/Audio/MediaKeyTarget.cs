namespace zensaRix.Audio;

/// <summary>
/// A running player that media keys can be aimed at, found by its process and top-level window.
/// </summary>
public sealed record MediaKeyTarget(
    string Id,
    string ProcessName,
    string DisplayName,
    string WindowTitle,
    bool HasWindow,
    bool IsWindowVisible);

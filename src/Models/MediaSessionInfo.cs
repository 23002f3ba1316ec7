/*
 * Immutable record pairing a session identifier with its display name, compared by value.
 */
namespace zensaRix.Models
{
    public sealed record MediaSessionInfo(string Id, string DisplayName);
}

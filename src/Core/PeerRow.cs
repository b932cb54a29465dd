/*
 * Immutable row holding one peer's key, name, state, flags and metadata.
 */
namespace MIDICoda.Core;

public sealed record PeerRow(string Key, string Name, PeerState State, bool Enabled, bool Saved, string Meta);

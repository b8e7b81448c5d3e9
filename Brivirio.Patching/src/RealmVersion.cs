/*
 * Immutable pair of content version string and protocol number, compared by value.
 */
namespace Brivirio.Patching;

public sealed record RealmVersion(string ContentVersion, int ProtocolVersion);

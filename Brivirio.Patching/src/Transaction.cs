/*
 * Internal record carrying one manifest hash; two instances are equal when hashes match.
 */
namespace Brivirio.Patching;

internal sealed record Transaction(string ManifestHash);

/*
 * Names a chunk by its hash string and its size.
 */
namespace Brivirio.Patching;

public sealed record Chunk(string Hash, int Size);

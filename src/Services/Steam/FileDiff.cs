/*
 * Holds one file's depot id, relative path, expected and actual sizes, and DiffKind.
 */
namespace QuataTo.Services.Steam;

public record FileDiff(uint DepotId, string RelativePath, long ExpectedSize, long ActualSize, DiffKind Kind);

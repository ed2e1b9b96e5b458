/*
 * Immutable positional record of four strings for one row, compared by value.
 */
namespace QuataTo.UI.ViewModels;

public record ModDiffRow(string Title, string SizeText, string PreviewUrl, string Error);

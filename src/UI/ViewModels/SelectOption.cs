namespace QuataTo.UI.ViewModels;

/// <summary>A value+label pair for pickers — value is what the selection uses, label is what's shown.</summary>
public record SelectOption(string Value, string Label)
{
    /// <summary>
    /// Controls that display items through ToString show the label, not the value.
    /// </summary>
    public override string ToString() => Label;
}

namespace AiAccounting.App.ViewModels;

/// <summary>Rule-builder dropdown row (value + label) for ComboBox selection.</summary>
public sealed record RuleSelectOptionItem(string Value, string Label)
{
    /// <summary>
    /// A ComboBox with no item template shows ToString, so the dropdown displays the label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>Account choice row for the rule dialog: code, name and category label.</summary>
public sealed record RuleAccountChoiceItem(string Code, string Name, string CategoryLabel)
{
    public string DisplayCode => string.IsNullOrWhiteSpace(Code) ? string.Empty : "[" + Code + "] ";

    /// <summary>
    /// With a blank code the line is the bare name and drops the category too, e.g. "Cash";
    /// otherwise "[1000] Cash  (Asset)".
    /// </summary>
    public string DisplayLine =>
        string.IsNullOrWhiteSpace(Code) ? Name : $"[{Code}] {Name}  ({CategoryLabel})";

    public override string ToString() => DisplayLine;
}

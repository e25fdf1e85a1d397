namespace ObreVia.Engine.Compare;

/// <summary>The words the report is written in, given by the app in the user's language.</summary>
public sealed class ReportTexts
{
    public string Title { get; init; } = "";
    public string LeftName { get; init; } = "";
    public string RightName { get; init; } = "";
    public string Changes { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Added { get; init; } = "";
    public string Removed { get; init; } = "";
    public string Changed { get; init; } = "";
    public string Moved { get; init; } = "";
    public string ChangedArea { get; init; } = "";
    public string ScannedPage { get; init; } = "";

    /// <summary>A page's name from its one-based number.</summary>
    public Func<int, string> Page { get; init; } = number => number.ToString();
}

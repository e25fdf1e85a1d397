/*
 * Option values for a document's first zoom, light or dark appearance, and the table of contents
 * row layout.
 */
namespace ObreVia.Foundation;

/// <summary>
/// How a new document is first displayed.
/// </summary>
public enum OpenZoom
{
    FitWidth,
    FitPage,
    ActualSize,
}
/// <summary>
/// App light/dark appearance choice.
/// </summary>
public enum Appearance
{
    System,
    Light,
    Dark,
}
/// <summary>
/// How a table of contents row displays
/// </summary>
public enum LinkRowStyle
{
    RowIsLink,
    LabelAndLink,
}

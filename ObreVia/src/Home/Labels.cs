/*
 * Each property reads its row from Strings on every access rather than keeping a copy, and several
 * properties share one row: most tooltips repeat their label's text.
 */
namespace ObreVia.Home;

/// <summary>
/// The texts the compare window's XAML reads with x:Static, each one a row of the app's string
/// resource, so they follow the app's language.
/// </summary>
public static class Labels
{
    public static string Menu_File => Strings.Menu_File;
    public static string File_Close => Strings.File_Close;
    public static string Menu_View => Strings.Menu_View;
    /// <summary>
    /// Cancel reads the shared Common row, not a Compare one.
    /// </summary>
    public static string Control_Cancel => Strings.Common_Cancel;

    public static string Compare_Run => Strings.Compare_Compare;
    /// <summary>
    /// The run tooltip shows the compare window's title text, not the button's own label.
    /// </summary>
    public static string Compare_RunTooltip => Strings.Compare_Title;
    public static string Compare_ExportReport => Strings.Compare_ExportReport;
    public static string Compare_ExportReportTooltip => Strings.Compare_ExportReport;
    public static string Compare_ScrollTogether => Strings.Compare_ScrollTogether;
    public static string Compare_ScrollTogetherTooltip => Strings.Compare_ScrollTogether;
    /// <summary>
    /// All three choose buttons read the same Compare_Choose row, so they show identical text.
    /// </summary>
    public static string Compare_ChooseOriginal => Strings.Compare_Choose;
    public static string Compare_ChooseRevised => Strings.Compare_Choose;
    public static string Compare_ChooseOther => Strings.Compare_Choose;
    public static string Compare_DropPrompt => Strings.Compare_Empty;

    public static string Search_Previous => Strings.Compare_PreviousChange;
    public static string Search_PreviousTooltip => Strings.Compare_PreviousChange;
    public static string Search_Next => Strings.Compare_NextChange;
    public static string Search_NextTooltip => Strings.Compare_NextChange;

    public static string View_ZoomIn => Strings.View_ZoomIn;
    /// <summary>
    /// The zoom tooltips read the Toolbar rows, while the zoom labels read the View rows.
    /// </summary>
    public static string View_ZoomInTooltip => Strings.Toolbar_ZoomIn;
    public static string View_ZoomOut => Strings.View_ZoomOut;
    public static string View_ZoomOutTooltip => Strings.Toolbar_ZoomOut;
    public static string View_FitWidth => Strings.View_FitWidth;
}

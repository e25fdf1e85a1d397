namespace ObreVia.Engine.Compare;

/// <summary>
/// Where a change sits in one version: its zero-based page (null when this side has none), its text ("" when
/// empty), the marks over it, and the place to show when there are no marks (where the text would have been).
/// </summary>
public sealed record ChangeSide(int? Page, string Text, IReadOnlyList<ChangeMark> Marks, ChangeMark? Anchor);

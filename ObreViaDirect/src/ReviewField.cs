namespace ObreVia.Direct;

/// <summary>
/// A field of the review form. Names the field, not an index into the layout which may change.
/// </summary>
public enum ReviewField
{
	Rating,
	Name,
	Text,
	Other,
}

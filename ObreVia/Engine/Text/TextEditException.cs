namespace ObreVia.Engine.Text;

/// <summary>A text edit that could not be made; <see cref="Problem" /> says why.</summary>
public sealed class TextEditException(TextEditProblem problem)
    : Exception($"Text edit failed: {problem}")
{
    public TextEditProblem Problem { get; } = problem;
}

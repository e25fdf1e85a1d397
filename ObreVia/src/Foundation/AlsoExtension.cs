namespace ObreVia.Foundation;

/// <summary>Lets a built element be adjusted inside the expression that builds it.</summary>
public static class AlsoExtension
{
    /// <summary>Runs <paramref name="action"/> on the value and hands the same value back.</summary>
    public static T Also<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}

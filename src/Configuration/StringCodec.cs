namespace Configuration;

/// <summary>
/// Accessor for the program's hidden strings. It returns each value as stored: every place that
/// writes and reads such a value calls it alike, so the program stays consistent.
/// </summary>
public static class StringCodec
{
    public static string Decode(string value) => value;
}

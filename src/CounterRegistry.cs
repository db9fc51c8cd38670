/// <summary>
/// Keeps one static string-to-integer map visible across the assembly.
/// </summary>
internal class CounterRegistry
{
    /// <summary>
    /// Holds null until some code assigns a dictionary to it.
    /// </summary>
    internal static System.Collections.Generic.Dictionary<string, int> Counts;
}

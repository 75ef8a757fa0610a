/*
 * Formats each int as an invariant-culture decimal string.
 */
namespace AllInOneHost.Features;

internal static class TokenText
{
    /// <summary>
    /// A null array throws; an empty one gives an empty result.
    /// </summary>
    internal static string[] ConvertAll(this int[] numbers) =>
        System.Array.ConvertAll(numbers, n => n.ToString(System.Globalization.CultureInfo.InvariantCulture));
}

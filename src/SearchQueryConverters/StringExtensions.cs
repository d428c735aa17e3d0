/*
 * Detects strings made only of Latin or Cyrillic letters and digits, with at least one digit: abc1
 * and 42 match, abc does not.
 */
using System.Text.RegularExpressions;

namespace Briraria.Platform.Search.Indexer.Services.Indexer.Elastic.SearchQueryConverters;

internal static class StringExtensions
{
    private static readonly Regex AlphaNumericOrNumericRegex = new("^(?=.*[0-9])[A-Za-zА-Яа-яёЁ0-9]+$");
    
    internal static bool IsAlphaNumericOrNumeric(this string input)
    {
        return AlphaNumericOrNumericRegex.IsMatch(input);
    }
}

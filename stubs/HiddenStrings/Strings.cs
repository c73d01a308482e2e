// Stand-in for the Google part's hidden string table. Its strings are hidden from readers and stay
// hidden: nothing here decodes them, so GetString gives back the string's number as its text.
using System.Globalization;

internal static class Strings
{
    internal static string GetString(int id) => id.ToString(CultureInfo.InvariantCulture);
}

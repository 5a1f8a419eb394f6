using System.Globalization;

static class Localization
{
    /// <summary>
    /// The Italian text when the user's UI language is Italian, else the English one.
    /// </summary>
    public static string Pick(string english, string italian) => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "it" ? italian : english;
}

using System.Text.RegularExpressions;

namespace Melraren.Seeder;

/**
 * Trackside's names for what Melraren calls things. Every other module keeps
 * Melraren's own names - this sits at the edge, composing what is sent to the
 * running event.
 */
public static class Terms
{
    private static readonly Regex main = new Regex(@"\b(?:the )?([A-Z]) Main\b");
    private static readonly Regex heat = new Regex(@"\b([Hh])eat(s?)\b");
    private static readonly Regex bracket =
        new Regex(@"(?<!(?:inners|osers|emption) )\b([Bb])racket(s?)\b");

    public static string Trackside(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        // Runs first so the lookbehind below sees "Losers Bracket" and leaves it as a bracket.
        string said = text.Replace("Redemption", "Losers").Replace("redemption", "losers");
        // Runs before the Main rewrite, which produces "Bracket A"; otherwise that would turn into
        // "Stage A".
        said = bracket.Replace(said, m =>
            (m.Groups[1].Value == "B" ? "Stage" : "stage") + m.Groups[2].Value);
        // "the A Main" becomes "Bracket A".
        said = main.Replace(said, m => "Bracket " + m.Groups[1].Value);
        said = heat.Replace(said, m =>
            (m.Groups[1].Value == "H" ? "Race" : "race") + m.Groups[2].Value);
        return said;
    }
}

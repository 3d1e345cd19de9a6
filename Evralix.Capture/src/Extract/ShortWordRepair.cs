namespace Evralix.Capture.Extract;

/// <summary>
/// Repara palabras cortas del chat que el OCR lee mal, acercandolas a un lexico de
/// jerga corta con un coste de edicion que abarata las confusiones tipicas de glifos.
/// </summary>
public static class ShortWordRepair
{
    // Lexico de palabras cortas frecuentes en el chat. Cada coincidencia falsa corrompe
    // una palabra legitima, asi que es deliberadamente pequeño.
    private static readonly string[] Lexicon =
    {
        "lol", "lmao", "gg", "ez", "wp", "gl", "hf", "brb", "omg", "wtf", "idk", "ok", "okay",
        "ty", "thx", "np", "rip", "yes", "no", "hi", "hey", "yo", "bye", "gn", "gm",
        "w", "l", "f", "ya", "yea", "yep", "nah", "nope", "sup", "wow", "haha", "hehe", "xd",
        "nice", "cool", "same", "true", "fr", "bro", "pls", "plz", "ily", "gj", "ggs",
        "rn", "tbh", "ikr", "smh", "sus", "wut", "what", "why", "who",
    };

    // Clases de glifos que el OCR confunde entre si.
    private static readonly string[] Classes =
    {
        "l1i|I!", "o0Oq", "gq9e", "ec", "s5", "z2", "b6", "tf", "vV", "w", "u", "n", "m", "r",
        "a", "d", "h", "k", "x", "y", "p",
    };

    // Sustitucion: identidad literal CERO, misma letra en otra caja 0,05, misma clase 0,2
    // y el resto 1,0.
    private static double Sub(char text, char lex) =>
        text == lex ? 0.0 :
        char.ToLowerInvariant(text) == char.ToLowerInvariant(lex) ? 0.05 :
        Classes.FirstOrDefault(c => c.IndexOf(text) >= 0 && c.IndexOf(lex) >= 0) is { } cls
            // dentro del grupo de la 'g', el cambio con 'e' es mas caro
            ? (cls[0] == 'g' && (text == 'e' || lex == 'e') ? 0.5 : 0.2)
            : 1.0;

    // Insercion y borrado cuestan 0,5 cada uno.
    internal static double Distance(string text, string lex)
    {
        // Weighted Levenshtein. "1ol" vs "lol" costs 0.2 (same class), and "lo" vs "lol" costs 0.5
        // (one insertion).
        var d = new double[text.Length + 1, lex.Length + 1];
        for (int i = 0; i <= text.Length; i++) d[i, 0] = i * 0.5;
        for (int j = 0; j <= lex.Length; j++) d[0, j] = j * 0.5;
        for (int i = 1; i <= text.Length; i++)
            for (int j = 1; j <= lex.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 0.5, d[i, j - 1] + 0.5),
                                   d[i - 1, j - 1] + Sub(text[i - 1], lex[j - 1]));
        return d[text.Length, lex.Length];
    }

    public static string? Match(string text, double maxCost = 0.75)
    {
        var t = text.Trim();
        // Only single tokens of 1 to 5 characters.
        if (t.Length == 0 || t.Length > 5 || t.Contains(' ')) return null;
        // "VV" es el homoglifo clasico de "W".
        if (t.Length == 2 && t.All(c => c == 'V' || c == 'v')) return "W";
        string? best = null; double bestCost = double.MaxValue, second = double.MaxValue;
        foreach (var lex in Lexicon)
        {
            // solo palabras de longitud parecida
            if (Math.Abs(lex.Length - t.Length) > 1) continue;
            var cost = Distance(t, lex);
            // A tie with the best becomes the second, leaving a margin of 0, so ties are rejected.
            if (cost < bestCost) { second = bestCost; bestCost = cost; best = lex; }
            else if (cost < second) second = cost;
        }
        // Coste maximo y margen minimo frente a la segunda candidata.
        if (best == null || bestCost > maxCost || second - bestCost < 0.25) return null;
        // Conservar la caja del OCR: una letra mayuscula sola o una palabra entera en
        // mayusculas devuelve la correccion en mayusculas.
        if (best.Length == 1 && t.Length == 1 && char.IsUpper(t[0])) return best.ToUpperInvariant();
        // A single lowercase letter or mixed case returns the lexicon form in lowercase.
        return t.All(char.IsUpper) && t.Length >= 2 ? best.ToUpperInvariant() : best;
    }

    /// <summary>
    /// Corrige una palabra corta suelta; las que ya estan en el lexico se dejan tal cual.
    /// </summary>
    public static string Repair(string text)
    {
        var t = text.Trim();
        if (t.Length == 0 || t.Length > 5 || t.Contains(' ')) return text;
        // ya es una palabra del lexico
        if (Lexicon.Any(l => string.Equals(l, t, StringComparison.OrdinalIgnoreCase))) return text;
        // On no match the original, untrimmed text is returned.
        return Match(t) ?? text;
    }
}

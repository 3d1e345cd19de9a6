using System.Text.RegularExpressions;
using Evralix.Core;

namespace Evralix.Capture.Extract;

/// <summary>
/// El chat muestra la MISMA voz con lecturas distintas (nombre completo, nombre cortado,
/// nombre pegado a la hora...). Este registro agrupa esas lecturas: ya no guarda "el ultimo
/// que vio" como verdad, sino el que el conjunto de lecturas apoya.
///
/// Nombre: lecturas que se parecen entre si se juntan en un cluster. Gana el mas leido,
/// con desempate por el que no lleva espacios y despues por el mas completo. Asi los
/// fragmentos no fijan identidad y, cuando el cluster ya es seguro, contaminaciones
/// puntuales no lo reemplazan.
/// </summary>
public sealed class SpeakerRegistry
{
    private sealed class Cluster
    {
        public string Canon = "";
        public Dictionary<string, int> Readings = new(StringComparer.Ordinal);
    }

    // Un icono a la IZQUIERDA del nombre llega al leerlo como texto en forma de corchetes
    // desequilibrados alrededor del nombre. Los corchetes REALES no llevan letras dentro.
    private static readonly Regex BracketNoise = new(@"^(?!I\p{Ll}.*[lj]$)[Il|\[(]([\p{L}\p{N}_ .\-]{3,30}?)[Jj\])Il|]$", RegexOptions.Compiled);

    /// <summary>Nombre limpio para usar y mostrar. Idempotente.
    /// Exige al menos tres letras en el cuerpo: descarta signos de puntuacion.</summary>
    public static string DeBracket(string name)
    {
        var m = BracketNoise.Match(name.Trim());
        if (!m.Success || m.Groups[1].Value.Count(char.IsLetter) < 3) return name;
        return m.Groups[1].Value.Trim();
    }
    private readonly List<Cluster> _clusters = new();

    public void Clear() => _clusters.Clear();

    private Cluster? Find(string name)
    {
        var key = TextSim.Canon(name);
        if (key.Length < 2) return null;
        foreach (var c in _clusters)
        {
            if (c.Canon == key) return c;
            // prefijo: "UsuarioDePrueba" vs "Usuariodeprueb"; pero "Ron" vs "Rom" no (len 3 < 7)
            if (Math.Min(c.Canon.Length, key.Length) >= 7
                && Math.Abs(c.Canon.Length - key.Length) <= 2
                && TextSim.CanonSimilarity(c.Canon, key) >= 0.85) return c;
            // cluster ya asentado (tres o mas lecturas): un nombre largo que difiere en
            // pocos caracteres se rinde a el
            if (c.Readings.Values.Sum() >= 3
                && Math.Min(c.Canon.Length, key.Length) >= 8
                && Math.Abs(c.Canon.Length - key.Length) <= 3
                && TextSim.CanonSimilarity(c.Canon, key) >= 0.6) return c;
            // lo mismo para nombres de siete letras, con exigencia de similitud mas alta
            if (c.Readings.Values.Sum() >= 3
                && Math.Min(c.Canon.Length, key.Length) >= 7
                && Math.Abs(c.Canon.Length - key.Length) <= 2
                && TextSim.CanonSimilarity(c.Canon, key) >= 0.68) return c;
            // Prefijo contenido: la lectura es el principio de un nombre ya asentado.
            // Solo hacia adelante (el cluster lleva mas letras).
            if (c.Readings.Values.Sum() >= 3
                && key.Length >= 5
                && c.Canon.Length > key.Length
                && c.Canon.StartsWith(key, StringComparison.Ordinal)) return c;
        }
        // Sin coincidencia directa: el cluster bien asentado mas parecido, solo si se
        // distingue con claridad del segundo.
        if (key.Length >= 6)
        {
            Cluster? bestCluster = null;
            double bestSim = 0, secondSim = 0;
            foreach (var c in _clusters)
            {
                if (c.Readings.Values.Sum() < 4
                    || c.Canon.Length < 6
                    || Math.Abs(c.Canon.Length - key.Length) > 4) continue;
                var sim = TextSim.CanonSimilarity(c.Canon, key);
                if (sim > bestSim) { secondSim = bestSim; bestSim = sim; bestCluster = c; }
                else if (sim > secondSim) secondSim = sim;
            }
            if (bestCluster != null && bestSim >= 0.55 && bestSim - secondSim >= 0.12) return bestCluster;
        }
        return null;
    }

    /// <summary>Registra una lectura del nombre en su cluster, creandolo si no existe.</summary>
    public void Observe(string name)
    {
        name = DeBracket(name);
        var c = Find(name);
        if (c == null)
        {
            var key = TextSim.Canon(name);
            if (key.Length < 2) return;
            c = new Cluster { Canon = key };
            _clusters.Add(c);
            // memoria acotada: se descarta el cluster mas antiguo
            if (_clusters.Count > 200) _clusters.RemoveAt(0);
        }
        c.Readings[name] = c.Readings.GetValueOrDefault(name) + 1;
    }

    /// <summary>Cuenta los clusters ya confirmados (con al menos `minReadings` lecturas).</summary>
    public int Established(int minReadings) => _clusters.Count(c => c.Readings.Values.Sum() >= minReadings);

    /// <summary>Lecturas que apoyan ese nombre en el registro.</summary>
    public int Support(string name) => Find(name)?.Readings.Values.Sum() ?? 0;

    public string Best(string name)
    {
        name = DeBracket(name);
        var c = Find(name);
        if (c == null) return name;
        return c.Readings.OrderByDescending(kv => kv.Value)
                         .ThenBy(kv => kv.Key.Any(char.IsWhiteSpace) ? 1 : 0)
                         .ThenByDescending(kv => kv.Key.Length).First().Key;
    }
}

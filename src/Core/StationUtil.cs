/*
 * Converts between text and numbers for the Módulo 04 CSVs. The parsers accept either decimal
 * separator and the km+m station form. The formatters round half away from zero through decimal
 * and write with a comma. Arredondar is where invalid values are rejected, and NextName and
 * NextUniqueName generate the numbered names used for split parts.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ValetasCsv.Core;

/// <summary>
/// Conversões numéricas e de estaca para o CSV do Módulo 04.
/// Saída com vírgula decimal, sem separador de milhar; estaca em "km+mmm,mmm".
/// </summary>
internal static class StationUtil
{
    /// <summary>
    /// Built once and made read-only, so the shared instance cannot be altered. It keeps the
    /// invariant digits and sign but prints a comma as decimal separator and no grouping.
    /// </summary>
    private static readonly NumberFormatInfo Virgula = CriarFormato();

    private static NumberFormatInfo CriarFormato()
    {
        var formato = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        formato.NumberDecimalSeparator = ",";
        formato.NumberGroupSeparator = "";
        return NumberFormatInfo.ReadOnly(formato);
    }

    /// <summary>Aceita "134.450" (ponto) e "134,450" (vírgula). Com os dois, o último é o decimal.</summary>
    public static bool TryParseDouble(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Spaces inside the number, as in "1 250,5", are removed before parsing.
        text = text.Trim().Replace(" ", "");

        int ultimaVirgula = text.LastIndexOf(',');
        int ultimoPonto = text.LastIndexOf('.');
        // Examples: "1.250,5" and "1,250.5" both become 1250.5.
        if (ultimaVirgula >= 0 && ultimoPonto >= 0)
        {
            // O último separador é o decimal; o outro é de milhar e cai fora.
            text = ultimaVirgula > ultimoPonto
                ? text.Replace(".", "").Replace(',', '.')
                : text.Replace(",", "");
        }
        else if (ultimaVirgula >= 0)
            text = text.Replace(',', '.');

        // A lone comma is a decimal separator, but lone dots are left as they are, so "1.250"
        // reads as 1.25. NaN and infinity symbols parse and are then rejected, as are values too
        // large for double, which parse as infinity.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>Aceita "km+m" e o número simples: "134+450,000" → 134450.000; "1.250,000" → 1250.</summary>
    public static bool TryParseStation(string? text, out double station)
    {
        station = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = text.Trim().Replace(" ", "");

        // Only the first "+" splits the text; with none, the text is a plain number in metres.
        int mais = text.IndexOf('+');
        if (mais < 0) return TryParseDouble(text, out station);

        string parteKm = text[..mais];
        string parteM = text[(mais + 1)..];
        // "+0,000": a parte antes do "+" vazia vale 0 km
        if (parteKm.Length == 0) parteKm = "0";
        if (!TryParseDouble(parteKm, out double km) || !TryParseDouble(parteM, out double m))
            return false;
        // The km part must be a whole non-negative number, and the metres must be at least 0 and
        // below 1000. So "1,5+100" and "2+1000" fail.
        if (km < 0 || Math.Floor(km) != km || m < 0 || m >= 1000) return false;
        // Example: "134+450,000" gives 134 × 1000 + 450 = 134450.
        station = km * 1000 + m;
        return true;
    }

    /// <summary>
    /// Arredonda para os decimais do CSV (meio para longe do zero); rejeita NaN,
    /// infinito e valores fora de escala.
    /// </summary>
    public static decimal Arredondar(double value, int decimals)
    {
        // The range check comes before the cast to decimal.
        if (double.IsNaN(value) || double.IsInfinity(value) || Math.Abs(value) > 1e15)
            throw new InvalidOperationException($"Valor numérico inválido: {value.ToString(CultureInfo.InvariantCulture)}");
        // Rounding the decimal rather than the double applies the midpoint rule to the digits as
        // written: 2.0005 to 3 places gives 2.001.
        decimal r = Math.Round((decimal)value, decimals, MidpointRounding.AwayFromZero);
        return r == 0m ? 0m : r;
    }

    /// <summary>Arredonda para os decimais canônicos e evita "-0,000".</summary>
    public static string FormatNumber(double value, int decimals)
        => FormatDecimal(Arredondar(value, decimals), decimals);

    /// <summary>Mesma regra para valores decimais: arredonda e evita "-0".</summary>
    public static string FormatDecimal(decimal value, int decimals)
    {
        decimal r = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        if (r == 0m) r = 0m;
        // The "F" format pads with zeros to exactly the given decimals, e.g. 2.5 with 3 decimals
        // gives "2,500".
        return r.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), Virgula);
    }

    /// <summary>532443,255 → "532+443,255"; 1999,9996 → "2+000,000".</summary>
    public static string FormatStation(double station)
    {
        // Negative stations have no km+m form and come out as a plain number.
        if (station < 0) return FormatNumber(station, 3);
        double km = Math.Floor(station / 1000.0);
        double m = station - km * 1000.0;
        if (m >= 999.9995) { km += 1; m = 0; }      // arredondaria para "1000,000"
        // In the custom "000.000" format the dot is the provider's decimal separator, printed as a
        // comma, and the metres always show three integer digits. Example: 1045.2 gives
        // "1+045,200".
        return km.ToString("0", CultureInfo.InvariantCulture) + "+" + m.ToString("000.000", Virgula);
    }

    /// <summary>"Valeta 01" → "Valeta 02" (prefixo + número com zeros à esquerda).</summary>
    public static string NextName(string current)
    {
        if (string.IsNullOrWhiteSpace(current)) return "Valeta 01";
        current = current.TrimEnd();
        int i = current.Length - 1;
        while (i >= 0 && char.IsDigit(current[i])) i--;
        // A name without a trailing number gets " 02", e.g. "Trecho" becomes "Trecho 02". The same
        // happens below for numbers longer than nine digits.
        if (i == current.Length - 1) return current + " 02";
        string prefixo = current[..(i + 1)];
        string numero = current[(i + 1)..];
        if (numero.Length > 9 || !long.TryParse(numero, NumberStyles.None, CultureInfo.InvariantCulture, out long valor))
            return current + " 02";
        string proximo = (valor + 1).ToString(CultureInfo.InvariantCulture);
        // Leading zeros keep the width until the number outgrows it: "Valeta 09" becomes "Valeta
        // 10" and "Valeta 99" becomes "Valeta 100".
        if (proximo.Length < numero.Length) proximo = proximo.PadLeft(numero.Length, '0');
        return prefixo + proximo;
    }

    /// <summary>Próximo nome vago na lista (sem diferenciar maiúsculas).</summary>
    public static string NextUniqueName(string current, IEnumerable<string> existentes)
    {
        var usados = new HashSet<string>(existentes, StringComparer.OrdinalIgnoreCase);
        string proximo = NextName(current);
        // Steps forward from the given name until a free one is found; after 10 000 tries the last
        // candidate is returned as it is.
        for (int t = 0; t < 10_000 && usados.Contains(proximo); t++)
            proximo = NextName(proximo);
        return proximo;
    }
}

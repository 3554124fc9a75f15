/*
 * Turns a list of ditches into the CSV text for the Module 04 design module: a header, then one
 * row per segment, ditch after ditch. Texto carries a running station through each ditch and hands
 * every segment to Linha. Linha builds the row from the segment and the junction at the same
 * index. Gravar writes the finished text in one call.
 */
namespace ValetasCsv.Core;

// CSV para o Módulo 04: uma linha por segmento de valeta, 17 colunas separadas por ";", com a
// linha de cabeçalho, terminador CRLF e gravado em UTF-8 com BOM.
// - O segmento sai como "07-16": número do segmento e total de segmentos da valeta, com 2 dígitos
//   no mínimo.
// - Comprimento, cotas e estacas saem arredondados em 3 casas; a estaca de cada segmento soma os
//   comprimentos já arredondados, a partir da estaca inicial da valeta.
// - Segmento sem comprimento aborta a geração do texto inteiro.

internal static class CsvModulo04
{
    /// <summary>
    /// The order here must match the campos array in Linha; adding or moving a column means
    /// changing both.
    /// </summary>
    public static readonly IReadOnlyList<string> Cabecalho = new[] {
        "nome", "segmento", "comprimento_m", "cota_mont_m", "cota_jusa_m",
        "estaca_ini_m", "estaca_fim_m", "raio_m", "angulo_grau", "lado",
        "no_tipo", "deflexao", "tipo", "declividade_pct",
        "eixo_estaca_ini_m", "eixo_estaca_fim_m", "origem"
    };

    // "07-16": número do segmento e total, com dois dígitos no mínimo.
    public static string Codigo(int numero, int total)
    {
        // The width follows the total, so both numbers share it: total 7 gives "03-07", total 120
        // gives "007-120".
        int cifras = Math.Max(2, total.ToString().Length);
        return numero.ToString().PadLeft(cifras, '0') + "-" + total.ToString().PadLeft(cifras, '0');
    }

    public static string Texto(IReadOnlyList<Valeta> valetas)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(string.Join(";", Cabecalho)).Append("\r\n");

        foreach (var v in valetas)
        {
            // Stationing restarts for every ditch from its own rounded start, so rows of different
            // ditches never continue each other's stations.
            decimal estacaIni = StationUtil.Arredondar(v.EstacaInicial, 3);
            for (int k = 0; k < v.Trechos.Count; k++)
            {
                decimal comprimento = StationUtil.Arredondar(v.Trechos[k].Comprimento, 3);
                // A negative rounded length is rejected too, and the check guarantees that the
                // slope division in Linha never divides by zero.
                if (comprimento <= 0) throw new InvalidOperationException(
                    "Segmento " + (k + 1) + " da valeta '" + v.Nome + "' sem comprimento.");
                sb.Append(Linha(v, k, estacaIni, comprimento)).Append("\r\n");
                // Adding the already rounded length makes estaca_fim of one row equal estaca_ini
                // of the next exactly, with no rounding drift along the ditch.
                estacaIni += comprimento;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Texto runs before the file is opened, so a segment without length throws before any file is
    /// written.
    /// </summary>
    public static void Gravar(string caminho, IReadOnlyList<Valeta> valetas)
        => File.WriteAllText(caminho, Texto(valetas), new System.Text.UTF8Encoding(true));

    private static string Linha(Valeta v, int k, decimal estacaIni, decimal comprimento)
    {
        var t = v.Trechos[k];
        // With ValetaDoEixo, Juncoes[k] is the junction at the downstream end of Trechos[k], and
        // there is one junction fewer than segments, so the last row gets empty node fields.
        var juncao = k < v.Juncoes.Count ? v.Juncoes[k] : null;

        // A Curva segment missing its radius or angle is written with empty radius, angle and
        // side, but still with the type "Curva".
        bool curva = t.Tipo == TipoTrecho.Curva && t.Raio is not null && t.AnguloCentral is not null;
        bool vertice = juncao is not null && juncao.Tipo == TipoJuncao.Vertice;
        bool queda = juncao is not null && juncao.Tipo == TipoJuncao.Queda;

        decimal cotaIni = StationUtil.Arredondar(t.CotaMontante, 3);
        decimal cotaFim = StationUtil.Arredondar(t.CotaJusante, 3);

        // A curve reports its own turn side even when it ends at a dry vertex; only a straight or
        // spiral segment takes the side of the vertex.
        string lado = curva ? Texto(t.LadoCurva) : vertice ? Texto(juncao!.Lado) : "";

        string[] campos =
        {
            Campo(v.Nome),
            Codigo(k + 1, v.Trechos.Count),
            StationUtil.FormatDecimal(comprimento, 3),
            StationUtil.FormatDecimal(cotaIni, 3),
            StationUtil.FormatDecimal(cotaFim, 3),
            StationUtil.FormatDecimal(estacaIni, 3),
            StationUtil.FormatDecimal(estacaIni + comprimento, 3),
            curva ? StationUtil.FormatNumber(t.Raio!.Value, 3) : "",
            curva ? StationUtil.FormatNumber(t.AnguloCentral!.Value, 4) : "",
            lado,
            vertice ? "VERTICE_SECO" : queda ? "QUEDA" : "",
            vertice ? StationUtil.FormatNumber(juncao!.Deflexao, 4) : "",
            NomeDoTipo(t),
            StationUtil.FormatDecimal((cotaIni - cotaFim) / comprimento * 100m, 4),
            t.EixoMontante is not null ? StationUtil.FormatNumber(t.EixoMontante.Value, 3) : "",
            t.EixoJusante is not null ? StationUtil.FormatNumber(t.EixoJusante.Value, 3) : "",
            Campo(Cortar(v.Origem, 190))
        };
        return string.Join(";", campos);
    }

    private static string Texto(Lado lado) => lado switch
    {
        Lado.Esquerda => "ESQUERDA",
        Lado.Direita => "DIREITA",
        _ => ""
    };

    /// <summary>
    /// A spiral with no stored deflection is labelled with 0 degrees.
    /// </summary>
    private static string NomeDoTipo(Trecho t) => t.Tipo switch
    {
        TipoTrecho.Curva => "Curva",
        TipoTrecho.Espiral => "Espiral (reta no 04, deflexão " + StationUtil.FormatNumber(t.DeflexaoEspiral ?? 0, 2) + " graus)",
        _ => "Reta"
    };

    /// <summary>
    /// The origin is cut to 190 characters before quoting, so a quoted field can come out longer
    /// than that.
    /// </summary>
    private static string Cortar(string texto, int maximo)
        => string.IsNullOrEmpty(texto) ? "" : texto.Length <= maximo ? texto : texto[..maximo];

    // Campo com ponto e vírgula, aspas ou quebra de linha vai entre aspas, com as aspas internas dobradas.
    private static string Campo(string texto) => string.IsNullOrEmpty(texto) ? ""
        : texto.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0 ? texto
            : "\"" + texto.Replace("\"", "\"\"") + "\"";
}

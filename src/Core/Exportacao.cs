/*
 * Checks what may be exported and how it is spread over files. ProblemaNoNome screens a name
 * against the names already listed. Agrupar checks every ditch and packs the list into ordered
 * batches. Caminhos gives one output path per batch, in the same order.
 */
namespace ValetasCsv.Core;

// O que a exportação põe em arquivo ou recusa: o nome de cada valeta é conferido, uma valeta não
// passa do teto de trechos (MaxTrechosPorValeta), e as valetas são agrupadas em arquivos no teto de
// valetas (MaxValetasPorArquivo) e no de linhas (MaxLinhasPorArquivo); o que sobrar vai para o
// arquivo seguinte (Caminhos).
internal static class Exportacao
{
    public const int MaxValetasPorArquivo = 20;
    public const int MaxLinhasPorArquivo = 2000;
    public const int MaxTrechosPorValeta = 500;
    public const int MaxNome = 120;

    /// <summary>
    /// Returns null when the name is accepted, otherwise the message to show. All checks use the
    /// trimmed name, so length is counted without outer spaces.
    /// </summary>
    public static string? ProblemaNoNome(string? nome, IEnumerable<string> existentes)
    {
        if (string.IsNullOrWhiteSpace(nome)) return "Informe o nome da valeta.";
        string limpo = nome.Trim();
        if (limpo.Length > MaxNome) return "O nome tem mais de " + MaxNome + " caracteres.";
        // Quebra de linha no nome viraria duas linhas do CSV.
        if (limpo.Any(char.IsControl)) return "O nome não pode ter quebra de linha nem tabulação.";
        if (limpo.Contains('·')) return "O nome não pode ter \"·\": o Módulo 04 troca por \".\", e dois nomes diferentes aqui podem virar um só lá. Use ponto.";
        // The comparison trims and ignores case, so " Valeta A" collides with "valeta a"; a null
        // entry in the list counts as empty.
        if (existentes.Any(e => string.Equals((e ?? "").Trim(), limpo, StringComparison.OrdinalIgnoreCase)))
            return "Já existe a valeta \"" + limpo + "\" na lista. No Módulo 04, valetas com o mesmo nome viram uma linha só.";
        return null;
    }

    /// <summary>
    /// A ditch with exactly 500 segments passes.
    /// </summary>
    public static string? ProblemaNaValeta(Valeta v)
        => v.Trechos.Count <= MaxTrechosPorValeta ? null
            : "A valeta '" + v.Nome + "' tem " + v.Trechos.Count
                + " segmentos; o Módulo 04 aceita até " + MaxTrechosPorValeta
                + " por linha. Divida o intervalo (ou a polilinha) em mais de uma valeta.";

    // Valetas na ordem da lista, cada uma inteira num arquivo; abre um arquivo novo quando a
    // próxima valeta passaria de MaxValetasPorArquivo ou quando o total de linhas passaria de
    // MaxLinhasPorArquivo. Valeta com mais trechos que MaxTrechosPorValeta aborta o agrupamento.
    public static IReadOnlyList<IReadOnlyList<Valeta>> Agrupar(IReadOnlyList<Valeta> valetas)
    {
        var lotes = new List<IReadOnlyList<Valeta>>();
        var atual = new List<Valeta>();
        int linhasNoAtual = 0;
        foreach (var v in valetas)
        {
            string? problema = ProblemaNaValeta(v);
            if (problema is not null) throw new InvalidOperationException(problema);
            // Rows are counted without the header. With ditches of 500, 500, 500, 500 and 100
            // segments, the first four fill 2000 lines and the fifth starts a second file. A
            // single ditch never reaches the line cap because of the segment check above.
            if (atual.Count > 0 && (atual.Count + 1 > MaxValetasPorArquivo
                || linhasNoAtual + v.Trechos.Count > MaxLinhasPorArquivo))
            {
                lotes.Add(atual);
                atual = new List<Valeta>();
                linhasNoAtual = 0;
            }
            atual.Add(v);
            linhasNoAtual += v.Trechos.Count;
        }
        // An empty list gives no batches at all.
        if (atual.Count > 0) lotes.Add(atual);
        return lotes;
    }

    // O caminho escolhido quando cabe num arquivo só, e nome-1.csv, nome-2.csv quando não cabe.
    public static IReadOnlyList<string> Caminhos(string caminho, int arquivos)
    {
        // Zero or one file keeps the chosen path unchanged.
        if (arquivos <= 1) return new[] { caminho };
        string pasta = Path.GetDirectoryName(caminho) ?? "";
        string nome = Path.GetFileNameWithoutExtension(caminho);
        string extensao = Path.GetExtension(caminho);
        // "saida.csv" split into 3 gives saida-1.csv, saida-2.csv and saida-3.csv in the same
        // folder, and a name without extension gets ".csv".
        if (string.IsNullOrEmpty(extensao)) extensao = ".csv";
        return Enumerable.Range(1, arquivos)
            .Select(k => Path.Combine(pasta, nome + "-" + k + extensao))
            .ToList();
    }
}

/*
 * Turns the core model's ditches, picked polylines, arcs, alignments and clicked stations into
 * Portuguese display strings. Integer counts go through Milhar and Quantos, which group thousands
 * with a dot; decimals and stations are formatted by StationUtil. Comprimento and Cotas feed
 * Resumo, and Avisos repeats Resumo for each ditch before its origin and warnings. Resumo and
 * Cotas need a ditch with at least one segment.
 */
using System.Globalization;
using ValetasCsv.Core;

namespace ValetasCsv.Ui;

/// <summary>Textos para a UI, em português brasileiro (mensagens, títulos, rótulos).
/// Os milhares são agrupados com ponto: "42.341 segmentos".</summary>
internal static class Textos
{
    /// <summary>
    /// Only the group settings are changed, so with the "#,0" pattern in Milhar, 42341 prints as
    /// "42.341".
    /// </summary>
    private static readonly NumberFormatInfo PontoDeMilhar = new()
    {
        NumberGroupSeparator = ".",
        NumberGroupSizes = [3],
    };

    /// <summary>n em português, com o plural certo.</summary>
    public static string Quantos(int n, string singular, string plural)
        => $"{Milhar(n)} {(n == 1 ? singular : plural)}";

    /// <summary>
    /// The pattern has no decimal places, so only the dot grouping shows: 1204 gives "1.204" and 7
    /// gives "7".
    /// </summary>
    public static string Milhar(int n) => n.ToString("#,0", PontoDeMilhar);

    /// <summary>
    /// Sums the segment lengths, so a ditch with no segments gives 0.
    /// </summary>
    public static double Comprimento(Valeta v) => v.Trechos.Sum(t => t.Comprimento);

    /// <summary>
    /// Reads the upstream elevation of the first segment and the downstream elevation of the last
    /// one, so an empty Trechos list throws an index exception.
    /// </summary>
    public static string Cotas(Valeta v)
        => $"{StationUtil.FormatNumber(v.Trechos[0].CotaMontante, 3)} → "
         + $"{StationUtil.FormatNumber(v.Trechos[^1].CotaJusante, 3)}";

    /// <summary>"Valeta 1: 42.341 segmentos (1.204 curvas, 3 vértices secos, 2 quedas), 18.432,51 m, cota 121,339 → 86,420".</summary>
    public static string Resumo(Valeta v)
    {
        var partes = new List<string>();
        // A category is added only when its count is above zero, so a ditch with no curves,
        // vertices or drops gets no parentheses (see the check before the return).
        var curvas = v.Trechos.Count(t => t.Tipo == TipoTrecho.Curva);
        var vertices = v.Juncoes.Count(j => j.Tipo == TipoJuncao.Vertice);
        var quedas = v.Juncoes.Count(j => j.Tipo == TipoJuncao.Queda);
        if (curvas > 0) partes.Add(Quantos(curvas, "curva", "curvas"));
        if (vertices > 0) partes.Add(Quantos(vertices, "vértice seco", "vértices secos"));
        if (quedas > 0) partes.Add(Quantos(quedas, "queda", "quedas"));

        var resumo = $"{v.Nome}: {Quantos(v.Trechos.Count, "segmento", "segmentos")}";
        if (partes.Count > 0) resumo += $" ({string.Join(", ", partes)})";
        return resumo + $", {StationUtil.FormatNumber(Comprimento(v), 2)} m, cota {Cotas(v)}";
    }

    /// <summary>"Polilinha escolhida: 47 vértices, 512,33 m em planta; cota 71,250 no primeiro vértice e 69,810 no último."</summary>
    public static string Polilinha(PolilinhaEscolhida p)
    {
        var pontos = p.Pontos;
        var comprimento = 0d;
        // Adds the plan (2D) distances between consecutive points and ignores Z, so zero or one
        // point gives a length of 0.
        for (var i = 1; i < pontos.Count; i++) comprimento += Geometria.Distancia(pontos[i - 1].Plano, pontos[i].Plano);
        var s = $"{p.Descricao}: {Quantos(pontos.Count, "vértice", "vértices")}, {StationUtil.FormatNumber(comprimento, 2)} m em planta";
        // The elevation clause is added only when there is at least one point, because an empty
        // list has no first or last vertex.
        if (pontos.Count > 0) s += $"; cota {StationUtil.FormatNumber(pontos[0].Z, 3)} no primeiro vértice e {StationUtil.FormatNumber(pontos[^1].Z, 3)} no último";
        return s + ".";
    }

    /// <summary>A distância de cada vértice até o primeiro (m): o jeito de a pessoa dizer onde um arco cai na linha ("a 56 m do início").</summary>
    public static IReadOnlyList<double> DistanciasAteVertices(IReadOnlyList<Ponto3> limpos)
    {
        var d = new double[limpos.Count];
        // Running total with d[0] = 0. With plan gaps of 30 m and 26 m this gives 0, 30 and 56,
        // which Arco shows as "a 56,0 m do início".
        for (var i = 1; i < limpos.Count; i++) d[i] = d[i - 1] + Geometria.Distancia(limpos[i - 1].Plano, limpos[i].Plano);
        return d;
    }

    /// <summary>Uma linha de diagnóstico: "Arco 1, a 56,1 m do início: R = 60,0 m, 90,4° à esquerda".</summary>
    public static string Arco(int numero, ArcoCandidato a, double distanciaDoInicio)
        => $"Arco {numero}, a {StationUtil.FormatNumber(distanciaDoInicio, 1)} m do início: "
         + $"R = {StationUtil.FormatNumber(a.Raio, 1)} m, {StationUtil.FormatNumber(a.AnguloGraus, 1)}° à "
         + (a.Lado == Lado.Esquerda ? "esquerda" : "direita");

    /// <summary>"Eixo_EF02: estacas 0+000,00 a 5457+90,37." seguido das equações, quando houver.</summary>
    public static string Eixo(EixoEscolhido e)
    {
        var s = $"{e.Nome}: estacas {StationUtil.FormatStation(e.Inicio)} a {StationUtil.FormatStation(e.Fim)}.";
        // The equations are appended after a space only when the text is not empty.
        return string.IsNullOrEmpty(e.Equacoes) ? s : $"{s} {e.Equacoes}";
    }

    /// <summary>"Eixo Eixo_EF02, profile Profile_2" quando a valeta está no próprio eixo; "Paralela ao eixo Eixo_EF02:
    /// afastamento 2,000 m à direita, desnível 0,500 m sobre o profile Profile_2" quando não.</summary>
    public static string OrigemDoEixo(string eixo, string perfil, double afastamento, double desnivel)
        => Math.Abs(afastamento) < 1e-9
            ? $"Eixo {eixo}, profile {perfil}"
            : $"Paralela ao eixo {eixo}: afastamento {StationUtil.FormatNumber(Math.Abs(afastamento), 3)} m à {(afastamento > 0 ? "direita" : "esquerda")}, "
              + $"desnível {StationUtil.FormatNumber(desnivel, 3)} m sobre o profile {perfil}";

    /// <summary>"estaca 10+250,00, a 7,75 m à direita do eixo": o que a pessoa clicou.</summary>
    public static string EstacaClicada(EstacaClicada c)
    {
        var onde = $"estaca {StationUtil.FormatStation(c.Estaca)}";
        var afastamento = Math.Abs(c.Afastamento);
        // Offsets under 0.005 m would round to zero at two decimals, so they print as "sobre o
        // eixo". A positive offset reads as right and a negative one as left.
        return afastamento < 0.005
            ? $"{onde}, sobre o eixo"
            : $"{onde}, a {StationUtil.FormatNumber(afastamento, 2)} m à {(c.Afastamento > 0 ? "direita" : "esquerda")} do eixo";
    }

    /// <summary>Texto para a janela de avisos: um resumo por valeta, a origem e cada aviso.</summary>
    public static string Avisos(IEnumerable<Valeta> valetas)
    {
        var linhas = new List<string>();
        foreach (var v in valetas)
        {
            // Adds a blank line between ditch blocks, but not before the first one.
            if (linhas.Count > 0) linhas.Add("");
            linhas.Add($"{Resumo(v)}.");
            if (!string.IsNullOrEmpty(v.Origem)) linhas.Add($"Origem: {v.Origem}.");
            // Writes an explicit line when a ditch has no warnings, so every block ends with
            // something after its summary.
            if (v.Avisos.Count == 0) linhas.Add("Sem avisos.");
            foreach (var aviso in v.Avisos) linhas.Add($"- {aviso}");
        }
        return string.Join(Environment.NewLine, linhas);
    }
}

/*
 * Builds a ditch along an alignment and its profile over a station range. The range is ordered and
 * clamped, and the stations are gathered from alignment piece ends and profile breaks, refined,
 * and deduplicated. One segment is built per pair of neighbouring stations and one junction per
 * interior station. Arc segments get the radius at the ditch offset, spiral segments a sampled
 * length, and elevations are the profile plus Desnivel. A spiral count produces a warning that
 * travels with the ditch.
 */
namespace ValetasCsv.Core;

// Uma peça do eixo: reta, arco ou espiral, entre duas estacas.
internal enum TipoPeca { Reta, Arco, Espiral }

/// <summary>
/// Inicio and Fim are alignment stations, and Horario sets the side of an arc.
/// </summary>
internal sealed record PecaEixo(TipoPeca Tipo, double Inicio, double Fim, double Raio, bool Horario);

/// <summary>O eixo (alinhamento) da valeta: as peças em estacas e o ponto a um afastamento, positivo à direita.</summary>
internal interface IEixo
{
    string Nome { get; }
    double Inicio { get; }
    double Fim { get; }
    IReadOnlyList<PecaEixo> Pecas { get; }
    Ponto2 Ponto(double estaca, double afastamento);
}

// Os parâmetros que montam a valeta ao longo do eixo.
internal sealed record ParametrosEixo
{
    public string Nome { get; init; } = "";
    public string Origem { get; init; } = "";
    public double Inicio { get; init; }
    public double Fim { get; init; }
    public double Afastamento { get; init; }
    public double Desnivel { get; init; }
    /// <summary>
    /// TolCorda and PassoMin only steer Greide.Refinar; TolEstaca is both the slack on the range
    /// checks and the smallest gap kept between two stations.
    /// </summary>
    public double TolCorda { get; init; } = 0.010;
    public double TolEstaca { get; init; } = 0.010;
    public double PassoMin { get; init; } = 1.0;
}

// Quebra a valeta nas estacas do eixo e do profile: trecho entre estacas vizinhas é reta, curva ou
// espiral; junção é de tangente contínua ou vértice seco.
internal static class ValetaDoEixo
{
    /// <summary>
    /// A turn of 0.5 degrees or less at a station counts as continuous tangent, not as a dry
    /// vertex.
    /// </summary>
    public const double TolDeflexaoGraus = 0.5;
    /// <summary>
    /// The distance on either side of a station used to sample a chord for its direction.
    /// </summary>
    private const double Eps = 0.005;

    public static Valeta Montar(IEixo eixo, IGreide greide, ParametrosEixo p)
    {
        if (eixo is null) throw new InvalidOperationException("Selecione o eixo.");
        if (greide is null) throw new InvalidOperationException("Selecione o profile.");

        // A reversed start and end are accepted; from here on the range always runs from a to b in
        // ascending order.
        double a = Math.Min(p.Inicio, p.Fim), b = Math.Max(p.Inicio, p.Fim);
        if (b - a < p.TolEstaca) throw new InvalidOperationException("O intervalo de estacas está vazio.");
        // The range may overrun the alignment by up to TolEstaca and is then clamped: with an
        // alignment from 0 to 500, a request ending at 500.008 passes and b becomes 500.
        if (a < eixo.Inicio - p.TolEstaca || b > eixo.Fim + p.TolEstaca)
            throw new InvalidOperationException(
                "O intervalo sai do eixo " + eixo.Nome + " (" + Faixa(eixo.Inicio, eixo.Fim) + ").");
        a = Math.Max(a, eixo.Inicio);
        b = Math.Min(b, eixo.Fim);

        // O profile tem que cobrir o intervalo.
        if (a < greide.Inicio - p.TolEstaca || b > greide.Fim + p.TolEstaca)
            throw new InvalidOperationException("O profile '" + greide.Nome + "' vai de "
                + Faixa(greide.Inicio, greide.Fim) + " e não cobre o intervalo " + Faixa(a, b) + ".");
        a = Math.Max(a, greide.Inicio);
        b = Math.Min(b, greide.Fim);

        var estacas = Estacas(eixo, greide, a, b, p);
        var avisos = new List<string>();
        var trechos = new List<Trecho>();
        for (int k = 0; k < estacas.Count - 1; k++)
            trechos.Add(TrechoEntre(eixo, greide, estacas[k], estacas[k + 1], p));

        var juncoes = new List<Juncao>();
        // With n stations there are n-1 segments and n-2 junctions; the junction built at
        // estacas[k] sits at the end of trechos[k-1].
        for (int k = 1; k < estacas.Count - 1; k++)
            juncoes.Add(JuncaoEm(eixo, estacas[k], p.Afastamento));

        int espiral = trechos.Count(t => t.Tipo == TipoTrecho.Espiral);
        if (espiral > 0) avisos.Add(espiral + " trecho(s) em espiral saem como reta: o Módulo 04 não tem espiral. A curva circular vizinha vai sem a marca de transição em espiral (a verificação fica do lado conservador).");

        return new Valeta
        {
            Nome = p.Nome,
            Origem = p.Origem,
            Trechos = trechos,
            Juncoes = juncoes,
            EstacaInicial = a,
            Avisos = avisos
        };
    }

    private static string Faixa(double a, double b) => StationUtil.FormatStation(a) + " a " + StationUtil.FormatStation(b);

    private static List<double> Estacas(IEixo eixo, IGreide greide, double a, double b, ParametrosEixo p)
    {
        var todas = new List<double>();
        // Both ends of every alignment piece and every profile break are forced nodes, so no
        // segment straddles a change of geometry or grade.
        foreach (var peca in eixo.Pecas) { todas.Add(peca.Inicio); todas.Add(peca.Fim); }
        todas.AddRange(greide.Quebras);
        var nodos = Unicas(todas, a, b, p.TolEstaca);

        // The list starts with the nodes, so refinement only adds stations and the second Unicas
        // merges and deduplicates them.
        var sub = new List<double>(nodos);
        for (int k = 0; k < nodos.Count - 1; k++)
            sub.AddRange(Greide.Refinar(greide, nodos[k], nodos[k + 1], p.TolCorda, p.PassoMin));
        return Unicas(sub, a, b, p.TolEstaca);
    }

    private static List<double> Unicas(IEnumerable<double> estacas, double a, double b, double tol)
    {
        // Stations within tol of either end are dropped, and one is kept only if it lies more than
        // tol past the last kept one; a and b are always present. With a 0, b 100 and tol 0.01,
        // the inputs 0.005, 40, 40.008 and 99.995 give 0, 40, 100.
        var lista = estacas.Where(s => s > a + tol && s < b - tol).OrderBy(s => s).ToList();
        var estrut = new List<double> { a };
        foreach (var s in lista)
            if (s - estrut[^1] > tol) estrut.Add(s);
        estrut.Add(b);
        return estrut;
    }

    private static PecaEixo? PecaEm(IEixo eixo, double estaca)
    {
        foreach (var p in eixo.Pecas)
            if (estaca >= p.Inicio - 1e-6 && estaca <= p.Fim + 1e-6) return p;
        return null;
    }

    private static Trecho TrechoEntre(IEixo eixo, IGreide greide, double s0, double s1, ParametrosEixo p)
    {
        // Since every piece end is a node, the midpoint of a segment lies inside the single piece
        // the segment belongs to.
        var peca = PecaEm(eixo, 0.5 * (s0 + s1))
            ?? throw new InvalidOperationException("O eixo não tem geometria entre " + Faixa(s0, s1) + ".");
        // This is the default result. Its length is the station difference, and both ends keep
        // their alignment stations and profile elevations plus Desnivel.
        var reta = new Trecho
        {
            Tipo = TipoTrecho.Reta,
            Comprimento = s1 - s0,
            CotaMontante = greide.Cota(s0) + p.Desnivel,
            CotaJusante = greide.Cota(s1) + p.Desnivel,
            EixoMontante = s0,
            EixoJusante = s1
        };
        if (peca.Tipo == TipoPeca.Arco && peca.Raio > 1e-6)
        {
            double r = Geometria.RaioNoAfastamento(peca.Raio, p.Afastamento, peca.Horario);
            // An offset radius of 0.05 or less is refused rather than producing a degenerate
            // curve.
            if (r <= 0.05) throw new InvalidOperationException(
                "O afastamento é maior que o raio da curva do eixo entre " + Faixa(s0, s1) + ".");
            // The central angle comes from the alignment radius and the ditch length from the
            // offset radius: a 10 m arc of radius 100 gives 0.1 rad, about 5.7296 degrees, and
            // with r 98 a length of 9.8.
            double phi = (s1 - s0) / peca.Raio;
            return reta with
            {
                Tipo = TipoTrecho.Curva,
                Comprimento = r * phi,
                Raio = r,
                AnguloCentral = phi / Geometria.Grau,
                LadoCurva = peca.Horario ? Lado.Direita : Lado.Esquerda
            };
        }
        if (peca.Tipo == TipoPeca.Espiral)
        {
            // With no offset the ditch follows the alignment and the station difference is its
            // length; otherwise the length is measured along points at the offset.
            double comprimento = Math.Abs(p.Afastamento) < 1e-8
                ? (s1 - s0)
                : ComprimentoAmostrado(eixo, s0, s1, p.Afastamento);
            return reta with { Tipo = TipoTrecho.Espiral, Comprimento = comprimento,
                DeflexaoEspiral = DeflexaoDaEspiral(eixo, s0, s1, p.Afastamento) };
        }
        return reta;
    }

    private static double ComprimentoAmostrado(IEixo eixo, double s0, double s1, double afastamento)
    {
        double L = s1 - s0;
        // One chord per metre, from 4 to 400: 2.5 m gives 4 chords, 37.2 m gives 38, and 1000 m
        // gives 400.
        int n = Math.Max(4, Math.Min(400, (int)Math.Ceiling(L / 1.0)));
        double c = 0;
        var anterior = eixo.Ponto(s0, afastamento);
        for (int k = 1; k <= n; k++)
        {
            var ponto = eixo.Ponto(s0 + L * k / n, afastamento);
            c += Geometria.Distancia(anterior, ponto);
            anterior = ponto;
        }
        return c;
    }

    private static double DeflexaoDaEspiral(IEixo eixo, double s0, double s1, double afastamento)
    {
        // Directions are taken a short way inside each end, d = min(0.05, L/4), so a 0.1 m spiral
        // uses 0.025; a spiral too short for that reports no deflection.
        double d = Math.Min(0.05, (s1 - s0) * 0.25);
        if (d < 1e-4) return 0;
        double entrando = DirecaoDepois(eixo, s0 + d, afastamento);
        double saindo = DirecaoAntes(eixo, s1 - d, afastamento);
        // Only the size of the turn is kept, in degrees; its side is lost.
        return Math.Abs(Geometria.Giro(entrando, saindo)) / Geometria.Grau;
    }

    private static Juncao JuncaoEm(IEixo eixo, double estaca, double afastamento)
    {
        double antes = DirecaoAntes(eixo, estaca, afastamento);
        double depois = DirecaoDepois(eixo, estaca, afastamento);
        double giroRad = Geometria.Giro(antes, depois);
        double giroGraus = Math.Abs(giroRad) / Geometria.Grau;
        if (giroGraus <= TolDeflexaoGraus) return Juncao.Continua;
        // The deflection is stored as a positive angle, with the side taken from the sign of the
        // signed turn.
        return new Juncao { Tipo = TipoJuncao.Vertice, Deflexao = giroGraus, Lado = Geometria.LadoDoGiro(giroRad) };
    }

    private static double DirecaoAntes(IEixo eixo, double estaca, double afastamento)
    {
        // The backward chord is clamped at the alignment start, and at the start itself the
        // forward direction is used instead.
        double anterior = Math.Max(eixo.Inicio, estaca - Eps);
        return (estaca - anterior) < 1e-6
            ? DirecaoDepois(eixo, estaca, afastamento)
            : Geometria.Direcao(eixo.Ponto(anterior, afastamento), eixo.Ponto(estaca, afastamento));
    }

    private static double DirecaoDepois(IEixo eixo, double estaca, double afastamento)
    {
        // At the alignment end the forward chord would be empty, so the chord ending at the
        // station is used; that point is not clamped.
        double seguinte = Math.Min(eixo.Fim, estaca + Eps);
        return (seguinte - estaca) < 1e-6
            ? Geometria.Direcao(eixo.Ponto(estaca - Eps, afastamento), eixo.Ponto(estaca, afastamento))
            : Geometria.Direcao(eixo.Ponto(estaca, afastamento), eixo.Ponto(seguinte, afastamento));
    }
}

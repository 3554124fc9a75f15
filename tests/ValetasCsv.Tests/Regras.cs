/*
 * Unit tests of the rules in ValetasCsv.Core, run with no drawing open: splitting and orienting a
 * ditch by its elevations, the módulo 04 CSV text, station parsing and formatting, name checks and
 * grouping for export, and building a ditch from 3D polyline points. The helpers Reta and Valeta
 * build plain inputs, and each test changes only the fields it checks through with expressions.
 */
using ValetasCsv.Core;

namespace ValetasCsv.Tests;

/// <summary>As regras em que os trabalhos se apoiam: sentido, CSV, estacas, exportação e polilinha.</summary>
public class Regras
{
    /// <summary>
    /// Every piece is 10 m long. The last two arguments are the stations the tests read back, so
    /// 110 shows as 0+110,000.
    /// </summary>
    private static Trecho Reta(double montante, double jusante, double eixoMontante, double eixoJusante) => new()
    {
        Tipo = TipoTrecho.Reta,
        Comprimento = 10,
        CotaMontante = montante,
        CotaJusante = jusante,
        EixoMontante = eixoMontante,
        EixoJusante = eixoJusante,
    };

    /// <summary>
    /// Juncoes holds one junction per gap between pieces, so n pieces give n−1 Continua junctions.
    /// Origem is fixed to "Eixo", which the split parts extend with "(parte i de n)".
    /// </summary>
    private static Valeta Valeta(string nome, params Trecho[] trechos) => new()
    {
        Nome = nome,
        Origem = "Eixo",
        Trechos = trechos,
        Juncoes = trechos.Skip(1).Select(_ => Juncao.Continua).ToList(),
    };

    [Fact]
    public void Sentido_divide_no_ponto_baixo_e_orienta_cada_parte()
    {
        // Elevations fall from 10 to 9 over stations 100–110, then rise from 9 to 10 over 110–120.
        // The only low point is therefore at the join: change index 0, station 110, elevation 9.
        Valeta v = Valeta("V", Reta(10, 9, 100, 110), Reta(9, 10, 110, 120));

        // Splitting gives two parts. Without splitting, one whole ditch comes back, warned that
        // one piece rises along the flow.
        IReadOnlyList<Valeta> partes = Sentido.Aplicar(v, ModoSentido.Automatico, true);
        Valeta inteira = Sentido.Aplicar(v, ModoSentido.Automatico, false).Single();

        Assert.Equal([0], Sentido.Mudancas(v));
        Assert.Equal("ponto baixo na estaca 0+110,000 (cota 9,000)", Sentido.DescreverMudancas(v, [0]));
        Assert.Equal(["Eixo (parte 1 de 2)", "Eixo (parte 2 de 2)"], partes.Select(p => p.Origem));
        Assert.Equal(100, partes[0].EstacaInicial);
        // The second part is the rising piece reversed: it now starts at elevation 10 at station
        // 120, and it runs against the alignment's stations.
        Assert.Equal((10.0, 9.0, 120.0), (partes[1].Trechos[0].CotaMontante, partes[1].Trechos[0].CotaJusante, partes[1].Trechos[0].EixoMontante!.Value));
        Assert.Equal(0, partes[1].EstacaInicial);
        Assert.Contains(partes[1].Avisos, a => a.StartsWith("A valeta corre contra as estacas do eixo"));
        Assert.Contains(inteira.Avisos, a => a.StartsWith("1 trecho(s) sobem no sentido do escoamento"));
        // The first ditch keeps the name and repeats get a two-digit suffix starting at 02.
        Assert.Equal(["V", "V 02", "V 03"], Sentido.Nomear([v, v, v], "V", []).Select(p => p.Nome));
    }

    [Fact]
    public void Csv_cita_os_campos_e_recusa_segmento_sem_comprimento()
    {
        // The name holds a semicolon and quotes to exercise CSV quoting. The first piece becomes a
        // right curve of radius 147, its junction a 0.2 m drop, and the ditch starts at station
        // 100.
        Valeta v = Valeta("A;\"B\"", Reta(10, 9.5, 0, 10) with { Tipo = TipoTrecho.Curva, Raio = 147, AnguloCentral = 3.8197, LadoCurva = Lado.Direita },
            Reta(9.5, 9, 10, 20)) with { Juncoes = [new Juncao { Tipo = TipoJuncao.Queda, Desnivel = 0.2 }], EstacaInicial = 100 };

        string[] linhas = CsvModulo04.Texto([v]).Split(["\r\n"], StringSplitOptions.None);

        // The name is quoted with inner quotes doubled. Stations are 100 + 0 and 100 + 10. The
        // slope (10 − 9,5)/10 is written as 5,0000, that is in percent with four decimals.
        Assert.Equal("\"A;\"\"B\"\"\";01-02;10,000;10,000;9,500;100,000;110,000;147,000;3,8197;DIREITA;QUEDA;;Curva;5,0000;0,000;10,000;Eixo", linhas[1]);
        Assert.Equal("\"A;\"\"B\"\"\";02-02;10,000;9,500;9,000;110,000;120,000;;;;;;Reta;5,0000;10,000;20,000;Eixo", linhas[2]);
        Assert.Equal("007-120", CsvModulo04.Codigo(7, 120));
        // A piece of 0,0004 m, which is 0,000 at the three decimals lengths are printed with,
        // makes Texto throw.
        Assert.Throws<InvalidOperationException>(() => CsvModulo04.Texto([v with { Trechos = [Reta(1, 1, 0, 0) with { Comprimento = 0.0004 }] }]));
    }

    [Fact]
    public void Estacas_leem_km_mais_metros_e_recusam_o_que_nao_cabe()
    {
        // "1+250,5" is 1 km plus 250,5 m. In "1.250,5" the dot groups thousands and the comma is
        // the decimal mark; both give 1250,5.
        Assert.True(StationUtil.TryParseStation("1+250,5", out double kmMaisMetros));
        Assert.True(StationUtil.TryParseStation("1.250,5", out double simples));
        Assert.Equal((1250.5, 1250.5), (kmMaisMetros, simples));
        // A fractional km part and a metre part of 1000 or more are both refused.
        Assert.False(StationUtil.TryParseStation("1,5+100", out _));
        Assert.False(StationUtil.TryParseStation("2+1000", out _));
        Assert.False(StationUtil.TryParseDouble("NaN", out _));
        // 1999,9996 rounds to 2000,000 and carries into the km, giving 2+000,000 rather than
        // 1+1000,000.
        Assert.Equal("2+000,000", StationUtil.FormatStation(1999.9996));
        Assert.Equal("-0,500", StationUtil.FormatNumber(-0.5, 3));
        // The taken name "valeta 09" blocks "Valeta 09" despite the case, so the next free number,
        // 10, is used with two digits.
        Assert.Equal("Valeta 10", StationUtil.NextUniqueName("Valeta 08", ["valeta 09"]));
    }

    [Fact]
    public void Exportacao_confere_nomes_e_agrupa_nos_tetos()
    {
        // Com(n) is a ditch of n pieces, the unit the piece ceiling counts.
        Valeta Com(int trechos) => Valeta("V", Enumerable.Range(0, trechos).Select(_ => Reta(1, 0, 0, 0)).ToArray());

        // The entered name is trimmed and compared without case, and the message quotes it as
        // entered.
        Assert.StartsWith("Já existe a valeta \"valeta a\"", Exportacao.ProblemaNoNome(" valeta a ", ["Valeta A"]));
        Assert.Equal("Informe o nome da valeta.", Exportacao.ProblemaNoNome("  ", []));
        // Four ditches of 500 pieces (2000) share one group, while a fifth of 100 starts a new
        // one. Separately, 21 one-piece ditches split 20 + 1, and a single ditch of 501 pieces
        // fits no group.
        Assert.Equal([4, 1], Exportacao.Agrupar([Com(500), Com(500), Com(500), Com(500), Com(100)]).Select(l => l.Count));
        Assert.Equal([20, 1], Exportacao.Agrupar(Enumerable.Range(0, 21).Select(_ => Com(1)).ToList()).Select(l => l.Count));
        Assert.Throws<InvalidOperationException>(() => Exportacao.Agrupar([Com(501)]));
        // A single group keeps the chosen path unchanged.
        Assert.Equal([Path.Combine("d", "s.csv")], Exportacao.Caminhos(Path.Combine("d", "s.csv"), 1));
    }

    [Fact]
    public void Polilinha_leva_degrau_a_queda_so_acima_da_tolerancia_do_modulo_04()
    {
        // The third vertex repeats the second's X and Y, so the only change between them is a
        // vertical step of 9,9 minus the argument.
        Valeta Com(double cotaDepoisDoDegrau) => ValetaDaPolilinha.Montar("P",
            [new(0, 0, 10), new(10, 0, 9.9), new(10, 0, cotaDepoisDoDegrau), new(20, 0, cotaDepoisDoDegrau - 0.1)], []);

        Valeta queda = Com(9.5);
        Valeta continua = Com(9.895);

        // A step of 9,9 − 9,5 = 0,4 m becomes a drop of 0,4, rounded here to hide floating-point
        // noise.
        Assert.Equal((TipoJuncao.Queda, 0.4), (queda.Juncoes.Single().Tipo, Math.Round(queda.Juncoes.Single().Desnivel, 6)));
        // A step of 9,9 − 9,895 = 0,005 m is within tolerance, so the shared Continua instance is
        // reused and a warning records the step.
        Assert.Same(Juncao.Continua, continua.Juncoes.Single());
        Assert.Contains(continua.Avisos, a => a.StartsWith("Degrau de 0,0050 m, dentro da tolerância"));
        Assert.Equal("A polilinha precisa de pelo menos dois vértices em posições diferentes.",
            Montagem.DaPolilinha("P", "", [new(1, 1, 1)], null!, null!, ModoSentido.Automatico, false, []).Problema);
    }
}

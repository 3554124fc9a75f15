using System.Diagnostics;
using ValetasCsv.Core;
using ValetasCsv.Ui;

namespace ValetasCsv.Tests;

/// <summary>Um teste por trabalho, pelo caminho que o programa faz.</summary>
public class Trabalhos
{
    [Fact]
    public void Host_com_desenho_avisa_e_o_comando_abre_a_janela()
    {
        var saida = new StringWriter();
        // The load message is checked on the captured output.
        Console.SetOut(saida);
        // After this single command line the input ends, so Main's loop stops, Terminate runs and
        // Main returns 0.
        Desenho.Responder("VALETAS-CSV");
        bool abriu = false;
        // This timer raises Tick on the thread's message loop, so it can only fire while something
        // pumps messages, such as the window the command opens.
        using var relogio = new System.Windows.Forms.Timer { Interval = 200 };
        relogio.Tick += (s, e) =>
        {
            // The list is copied first because closing a form removes it from OpenForms, which
            // must not change while it is being enumerated.
            foreach (ValetasForm janela in System.Windows.Forms.Application.OpenForms.OfType<ValetasForm>().ToList())
            {
                abriu = true;
                janela.Close();
            }
        };
        relogio.Start();

        int codigo = Host.Program.Main([Desenho.Caminho("ValetasCsv.dll"), Desenho.Caminho("exemplo.txt")]);

        Assert.Equal(0, codigo);
        Assert.Contains("\nVALETAS-CSV carregado.", saida.ToString());
        Assert.True(abriu);
    }

    [Fact]
    public async Task Host_sem_desenho_nao_avisa_e_o_comando_nada_faz()
    {
        using Process host = Process.Start(new ProcessStartInfo("mono",
            $"\"{Desenho.Caminho("Host.exe")}\" \"{Desenho.Caminho("ValetasCsv.dll")}\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        })!;
        // Output is read before waiting, so a full output pipe cannot block the child while the
        // test waits for it to exit.
        Task<string> saida = host.StandardOutput.ReadToEndAsync();
        host.StandardInput.WriteLine("VALETAS-CSV");
        // Closing the input makes ReadLine return null in Host, which ends its loop.
        host.StandardInput.Close();

        // If the command had opened a window, the process would not end; it is killed so it cannot
        // outlive the test.
        bool terminou = host.WaitForExit(60_000);
        if (!terminou) host.Kill();

        Assert.True(terminou, "o comando abriu alguma coisa sem desenho");
        Assert.Equal(0, host.ExitCode);
        Assert.DoesNotContain("carregado", await saida);
    }

    [Fact]
    public void Valeta_ao_longo_do_eixo_e_do_profile()
    {
        var ambiente = Desenho.Abrir();
        using var janela = new Control();
        // A call that throws still consumes its answer, so the second EscolherEixo reads the line
        // after the refused one.
        Desenho.Responder("21", "20", "1050,4997", "900,5000", "20");
        Assert.Equal("Selecione um eixo (alinhamento) do Civil 3D.",
            Assert.Throws<InvalidOperationException>(() => ambiente.EscolherEixo(janela)).Message);
        EixoEscolhido eixo = ambiente.EscolherEixo(janela)!;
        EstacaClicada clique = ambiente.ClicarEstaca(janela, eixo.Chave)!;
        PerfilDoEixo projeto = eixo.Perfis.Single(p => p.DeProjeto);

        // The range runs from station 50 to 300 at an offset of 3, matching the clicked
        // afastamento.
        Previa previa = Montagem.DoEixo(ambiente.MontarDoEixo("Valeta 01", eixo, projeto, 50, 300, 3, -0.5),
            "Valeta 01", ModoSentido.Automatico, true, []);

        Assert.Equal((50.0, 3.0), (Math.Round(clique.Estaca, 3), Math.Round(clique.Afastamento, 3)));
        Assert.True(previa.PodeAdicionar);
        // The preview splits at the high point into two parts, named with consecutive numbers.
        Assert.Equal(["Valeta 01", "Valeta 02"], previa.Partes.Select(p => p.Nome));
        Trecho[] curvas = previa.Partes.SelectMany(p => p.Trechos).Where(t => t.Tipo == TipoTrecho.Curva).ToArray();
        Assert.NotEmpty(curvas);
        // Curves keep the alignment's radius of 147, not that of the path offset by 3.
        Assert.All(curvas, t => Assert.Equal(147, t.Raio!.Value, 6));
        Assert.Contains(previa.Partes[1].Avisos, a => a.Contains("em espiral saem como reta"));
        Assert.StartsWith("ponto alto na estaca 0+155,", previa.OndeMuda);
        Assert.StartsWith("O intervalo sai do eixo Eixo_1", Assert.Throws<InvalidOperationException>(
            () => ambiente.MontarDoEixo("Valeta 01", eixo, projeto, 400, 300, 3, -0.5)).Message);
        Assert.StartsWith("O afastamento é maior que o raio", Assert.Throws<InvalidOperationException>(
            () => ambiente.MontarDoEixo("Valeta 01", eixo, projeto, 50, 300, 151, 0)).Message);
        Assert.StartsWith("O ponto clicado fica fora do eixo Eixo_1", Assert.Throws<InvalidOperationException>(
            () => ambiente.ClicarEstaca(janela, eixo.Chave)).Message);

        // Na janela, trocar o profile refaz a prévia, mesmo com as estacas iguais nos dois.
        using var form = new ValetasForm(ambiente);
        form.Show();
        // Walks the control tree depth-first, each control before its children.
        IEnumerable<Control> Controles(Control c) => c.Controls.Cast<Control>().SelectMany(f => Controles(f).Prepend(f));
        Controles(form).OfType<Button>().Single(b => b.Text == "Escolher eixo...").PerformClick();
        // Setting SelectedIndex fires the selection handler at once, so the label is already
        // updated on the next line.
        Controles(form).OfType<ListBox>().First().SelectedIndex = 1;
        Assert.Contains(Controles(form).OfType<Label>(), l => l.Text.Contains("Origem: Eixo Eixo_1, profile Terreno_1."));
    }

    [Fact]
    public void Valeta_da_polilinha_3d_com_o_arco_convertido_ou_recusado()
    {
        var ambiente = Desenho.Abrir();
        using var janela = new Control();
        // The answers go to the three EscolherPolilinha calls in order: 10 is accepted, 11 is
        // refused as closed, and 20, the alignment used above, is refused as not a 3D polyline.
        Desenho.Responder("10", "11", "20");
        PolilinhaEscolhida polilinha = ambiente.EscolherPolilinha(janela)!;
        ArcoCandidato arco = Assert.Single(ValetaDaPolilinha.ProcurarArcos(polilinha.Pontos));

        // [0] converts candidate 0 into a curve, while the empty list keeps every candidate vertex
        // as a dry vertex.
        Previa convertido = Montagem.DaPolilinha("Valeta 01", polilinha.Descricao, polilinha.Pontos, [arco], [0],
            ModoSentido.Automatico, false, []);
        Previa recusado = Montagem.DaPolilinha("Valeta 01", polilinha.Descricao, polilinha.Pontos, [arco], [],
            ModoSentido.Automatico, false, []);

        Assert.Equal((40.0, 60.0, Lado.Esquerda), (Math.Round(arco.Raio, 1), Math.Round(arco.AnguloGraus, 1), arco.Lado));
        Assert.Equal([TipoTrecho.Reta, TipoTrecho.Curva, TipoTrecho.Reta], convertido.Partes.Single().Trechos.Select(t => t.Tipo));
        // The description carries the polyline's handle into Origem.
        Assert.Equal("Polilinha 3D 10", convertido.Partes.Single().Origem);
        Assert.Equal(7, recusado.Partes.Single().Juncoes.Count(j => j.Tipo == TipoJuncao.Vertice));
        Assert.Contains(recusado.Partes.Single().Avisos, a => a.StartsWith("1 arco(s) de vértices foram como vértice seco"));
        Assert.StartsWith("A polilinha está fechada", Assert.Throws<InvalidOperationException>(() => ambiente.EscolherPolilinha(janela)).Message);
        Assert.StartsWith("Selecione uma polilinha 3D", Assert.Throws<InvalidOperationException>(() => ambiente.EscolherPolilinha(janela)).Message);
    }

    [Fact]
    public void Exporta_a_lista_para_os_csv_do_modulo_04()
    {
        var ambiente = Desenho.Abrir();
        Desenho.Responder("10");
        PolilinhaEscolhida polilinha = ambiente.EscolherPolilinha(new Control())!;
        Valeta valeta = Montagem.DaPolilinha("Valeta 01", polilinha.Descricao, polilinha.Pontos, [], [],
            ModoSentido.Automatico, false, []).Partes.Single();
        // A random folder keeps runs from reading each other's files.
        string pasta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(pasta);

        // The metre drawing raises no unit problem, while the one in feet blocks export.
        Assert.Null(ambiente.ProblemaDeUnidade(out bool bloqueia));
        Assert.False(bloqueia);
        string[] linhas = File.ReadAllLines(ValetasForm.Gravar([valeta], Path.Combine(pasta, "valetas.csv")).Single());
        // Each copy has 8 pieces, so one file holds a header plus 8 rows, and 21 ditches exceed
        // the 20 per group, giving two numbered files.
        var muitas = Enumerable.Range(1, 21).Select(k => valeta with { Nome = "Valeta " + k }).ToList();
        IReadOnlyList<string> arquivos = ValetasForm.Gravar(muitas, Path.Combine(pasta, "muitas.csv"));
        string? pes = Desenho.Abrir("exemplo-pes.txt").ProblemaDeUnidade(out bool bloqueiaEmPes);

        Assert.Equal(string.Join(";", CsvModulo04.Cabecalho), linhas[0]);
        Assert.Equal(17, CsvModulo04.Cabecalho.Count);
        Assert.Equal(9, linhas.Length);
        // The slope is (50 − 49,85)/30 = 0,5 %, and the stations run from 0 to 30.
        Assert.Equal("Valeta 01;01-08;30,000;50,000;49,850;0,000;30,000;;;ESQUERDA;VERTICE_SECO;5,0001;Reta;0,5000;;;Polilinha 3D 10", linhas[1]);
        Assert.StartsWith("Valeta 01;02-08;6,972;49,850;49,815;30,000;36,972;", linhas[2]);
        Assert.Equal(["muitas-1.csv", "muitas-2.csv"], arquivos.Select(Path.GetFileName));
        Assert.Equal(20 * 8 + 1, File.ReadAllLines(arquivos[0]).Length);
        Assert.True(bloqueiaEmPes);
        Assert.StartsWith("O desenho está em Feet", pes);
    }
}

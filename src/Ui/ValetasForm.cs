/*
 * The add-in's modal window, built with Componentes and worded by Textos. A ditch comes from one of
 * two sources, an alignment with its profile or a 3D polyline, each with its own panel; every
 * change of source, name, option or field rebuilds the preview through Montagem. A good preview
 * goes to the list, one row a part, and the list goes to the Módulo 04 CSV files after the
 * drawing's unit is checked. Everything the drawing answers comes through AmbienteCivil.
 */
using System.Drawing;
using ValetasCsv.Cad;
using ValetasCsv.Core;

namespace ValetasCsv.Ui;

/// <summary>
/// A janela do comando VALETAS-CSV: monta a prévia de uma valeta, junta as valetas numa lista e
/// exporta a lista para os CSVs do Módulo 04.
/// </summary>
internal sealed class ValetasForm : Form
{
    /// <summary>
    /// Width in pixels shared by the wrapping labels, the list and each wrapped arc option; the
    /// client area is this plus 60 for margins.
    /// </summary>
    private const int LarguraDoTexto = 560;

    /// <summary>
    /// Every answer from the drawing comes through this object: picking the alignment or polyline,
    /// clicking a station, building the alignment ditch and checking the unit.
    /// </summary>
    private readonly AmbienteCivil _ambiente;
    /// <summary>
    /// The two source options decide which panel is visible and which of PreviaDoEixo or
    /// PreviaDaPolilinha Atualizar calls.
    /// </summary>
    private readonly RadioButton _fonteEixo;
    private readonly RadioButton _fontePolilinha;
    private readonly TableLayoutPanel _painelEixo;
    private readonly TableLayoutPanel _painelPolilinha;
    private readonly Label _rotuloEixo;
    /// <summary>
    /// Holds the PerfilDoEixo objects themselves. The selected one sets the station range and is
    /// the profile MontarDoEixo follows.
    /// </summary>
    private readonly ListBox _perfis;
    private readonly TextBox _inicio;
    private readonly TextBox _fim;
    /// <summary>
    /// Shows the station and offset of the last click; the offset is only shown here and is never
    /// copied into _afastamento.
    /// </summary>
    private readonly Label _rotuloClique;
    private readonly TextBox _afastamento;
    private readonly TextBox _desnivel;
    private readonly Label _rotuloPolilinha;
    /// <summary>
    /// Holds only the arc checkboxes, one per entry of _achados and in the same order, so control
    /// index k stands for arc k in PreviaDaPolilinha.
    /// </summary>
    private readonly FlowLayoutPanel _arcos;
    private readonly TextBox _nome;
    /// <summary>Uma opção por <see cref="ModoSentido"/>, na ordem do enum.</summary>
    private readonly RadioButton[] _modos;
    private readonly CheckBox _dividir;
    private readonly Label _rotuloPrevia;
    private readonly Label _rotuloProblema;
    private readonly Button _adicionar;
    /// <summary>
    /// One summary row per entry of _itens at the same index; Adicionar and Remover change both
    /// together, so a selected index here also indexes _itens.
    /// </summary>
    private readonly ListBox _lista;
    private readonly Label _mensagem;

    /// <summary>As linhas da lista, na ordem de <see cref="_lista"/>.</summary>
    private readonly List<ItemDaLista> _itens = new();
    /// <summary>
    /// Set only when a pick succeeds; a cancelled pick keeps the previous alignment. Switching
    /// source keeps both this and _polilinha.
    /// </summary>
    private EixoEscolhido? _eixo;
    private PolilinhaEscolhida? _polilinha;
    /// <summary>
    /// Arcs found on the current polyline; empty until one is picked.
    /// </summary>
    private IReadOnlyList<ArcoCandidato> _achados = [];
    /// <summary>
    /// The last preview Atualizar built. Adicionar adds its parts, so every input change must
    /// rebuild it first.
    /// </summary>
    private Previa _previa = new();

    public ValetasForm(AmbienteCivil ambiente)
    {
        _ambiente = ambiente;
        Text = "Valetas para o Módulo 04 (CSV)";
        ClientSize = new Size(LarguraDoTexto + 60, 820);
        AutoScroll = true;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        Padding = new Padding(8);

        // Both options share TrocarFonte, which reads the options' Checked state rather than the
        // sender, so either one firing leaves the panels the same.
        _fonteEixo = Componentes.Opcao("Eixo e profile", (s, e) => TrocarFonte());
        _fontePolilinha = Componentes.Opcao("Polilinha 3D", (s, e) => TrocarFonte());

        // Caminho 1: o eixo, o profile, o intervalo de estacas, o afastamento e o desnível.
        _rotuloEixo = Componentes.Dica("Nenhum eixo escolhido.");
        _perfis = new ListBox { Width = 360, Height = 64, Anchor = AnchorStyles.Left };
        // Choosing another profile overwrites both typed stations with the common range, then
        // rebuilds the preview.
        _perfis.SelectedIndexChanged += (s, e) => { PreencherEstacas(); Atualizar(); };
        _inicio = Componentes.Caixa(120, "0+000,000");
        _fim = Componentes.Caixa(120, "0+000,000");
        _rotuloClique = Componentes.Dica("");
        _afastamento = Componentes.Caixa(120, "0");
        _desnivel = Componentes.Caixa(120, "0");
        // Three columns, for rows that take a label, a field and a button or hint.
        _painelEixo = Componentes.Tabela(3);
        // Drawing actions go through Tentar, so a refusal such as a wrong entity or a click off
        // the alignment shows as a red message instead of leaving the modal window.
        Componentes.Linha(_painelEixo, Componentes.Botao("Escolher eixo...", (s, e) => Tentar(EscolherEixo)), _rotuloEixo);
        Componentes.Linha(_painelEixo, Componentes.Rotulo("Profile"), _perfis);
        Componentes.Linha(_painelEixo, Componentes.Rotulo("Estaca inicial"), _inicio,
            Componentes.Botao("Clicar no desenho", (s, e) => Tentar(() => ClicarEstaca(_inicio))));
        Componentes.Linha(_painelEixo, Componentes.Rotulo("Estaca final"), _fim,
            Componentes.Botao("Clicar no desenho", (s, e) => Tentar(() => ClicarEstaca(_fim))));
        Componentes.Linha(_painelEixo, null, _rotuloClique);
        Componentes.Linha(_painelEixo, Componentes.Rotulo("Afastamento (m)"), _afastamento, Componentes.Dica("positivo à direita do eixo"));
        Componentes.Linha(_painelEixo, Componentes.Rotulo("Desnível (m)"), _desnivel, Componentes.Dica("sobre o profile"));

        // Caminho 2: a polilinha 3D e os arcos reconhecidos nela.
        _rotuloPolilinha = Componentes.Dica("Nenhuma polilinha escolhida.");
        // Flows top-down without wrapping and grows or shrinks with its checkboxes, so the panel's
        // height follows the number of arcs found.
        _arcos = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty,
        };
        _painelPolilinha = Componentes.Coluna(
            Componentes.Botao("Escolher polilinha 3D...", (s, e) => Tentar(EscolherPolilinha)), _rotuloPolilinha, _arcos);

        _nome = Componentes.Caixa(240, "Valeta 01");
        _modos = new[]
        {
            Componentes.Opcao("Pelo escoamento", (s, e) => Atualizar()),
            Componentes.Opcao("Como desenhado", (s, e) => Atualizar()),
            Componentes.Opcao("Invertido", (s, e) => Atualizar()),
        };
        _dividir = Componentes.Marca("Dividir onde o escoamento muda de sentido");
        TableLayoutPanel valeta = Componentes.Tabela(2);
        Componentes.Linha(valeta, Componentes.Rotulo("Nome"), _nome);
        Componentes.Linha(valeta, Componentes.Rotulo("Sentido"), Componentes.Fileira(_modos));
        Componentes.Linha(valeta, null, _dividir);

        _rotuloPrevia = Componentes.Paragrafo("");
        _rotuloProblema = Componentes.Paragrafo("", Tom.Erro);
        // A height of 0 leaves no height limit, so these labels wrap at the shared width and grow
        // downward.
        _rotuloPrevia.MaximumSize = _rotuloProblema.MaximumSize = new Size(LarguraDoTexto, 0);
        _adicionar = Componentes.Botao("Adicionar à lista", (s, e) => Adicionar());

        _lista = new ListBox { Width = LarguraDoTexto, Height = 110, HorizontalScrollbar = true, Anchor = AnchorStyles.Left };
        _mensagem = Componentes.Paragrafo("");
        _mensagem.MaximumSize = new Size(LarguraDoTexto, 0);

        TableLayoutPanel janela = Componentes.Coluna(
            Grupo("Origem da valeta", Componentes.Coluna(
                Componentes.Fileira(_fonteEixo, _fontePolilinha), _painelEixo, _painelPolilinha)),
            Grupo("Valeta", valeta),
            Grupo("Prévia", Componentes.Coluna(_rotuloPrevia, _rotuloProblema, _adicionar)),
            Grupo("Lista", Componentes.Coluna(_lista, Componentes.Fileira(
                Componentes.Botao("Remover", (s, e) => Remover()),
                Componentes.Botao("Avisos...", (s, e) => MostrarAvisos()),
                Componentes.Botao("Exportar CSV...", (s, e) => Exportar())))),
            _mensagem);
        // Docked at the top, the column takes the form's width and keeps its own height.
        janela.Dock = DockStyle.Top;
        Controls.Add(janela);

        // Hooked only after every control exists, because Atualizar reads them all.
        foreach (TextBox caixa in new[] { _nome, _inicio, _fim, _afastamento, _desnivel })
            caixa.TextChanged += (s, e) => Atualizar();
        _dividir.CheckedChanged += (s, e) => Atualizar();
        // The defaults are set last, once all controls and handlers are in place. The mode is
        // chosen before the source, so the first preview built already has a checked mode.
        _modos[(int)ModoSentido.Automatico].Checked = true;
        _fonteEixo.Checked = true;
    }

    /// <summary>
    /// Casts the index of the checked option to the enum, so reordering _modos changes which mode
    /// each option means.
    /// </summary>
    private ModoSentido Modo => (ModoSentido)Array.FindIndex(_modos, m => m.Checked);

    /// <summary>As chaves das linhas da lista: os nomes que a valeta nova não pode repetir.</summary>
    private IReadOnlyCollection<string> NomesNaLista => _itens.Select(i => i.Chave).ToList();

    /// <summary>
    /// Os lotes de <see cref="Exportacao.Agrupar"/>, cada um gravado no seu caminho de
    /// <see cref="Exportacao.Caminhos"/>; devolve os caminhos gravados.
    /// </summary>
    internal static IReadOnlyList<string> Gravar(IReadOnlyList<Valeta> valetas, string caminho)
    {
        // Agrupar splits the ditches into batches, and Caminhos derives one path per batch from
        // the chosen file name. Batch k is written to path k. If a write throws, the files already
        // written stay on disk and the exception reaches the caller.
        IReadOnlyList<IReadOnlyList<Valeta>> lotes = Exportacao.Agrupar(valetas);
        IReadOnlyList<string> caminhos = Exportacao.Caminhos(caminho, lotes.Count);
        for (int k = 0; k < lotes.Count; k++)
            CsvModulo04.Gravar(caminhos[k], lotes[k]);
        return caminhos;
    }

    private void TrocarFonte()
    {
        // Only the chosen source's panel shows. Each source keeps its pick, so switching back
        // restores its earlier preview.
        _painelEixo.Visible = _fonteEixo.Checked;
        _painelPolilinha.Visible = _fontePolilinha.Checked;
        Atualizar();
    }

    private void EscolherEixo()
    {
        EixoEscolhido? eixo = _ambiente.EscolherEixo(this);
        // A cancelled pick leaves the earlier alignment, profiles and stations as they were.
        if (eixo is null) return;
        _eixo = eixo;
        _rotuloEixo.Text = Textos.Eixo(eixo) + (eixo.DeOffset ? " Eixo de offset." : "");
        _perfis.Items.Clear();
        // Sorting on a bool in descending order puts design profiles first, and the stable sort
        // keeps the drawing's order within each group. Index 0 is therefore the first design
        // profile when there is one.
        foreach (PerfilDoEixo perfil in eixo.Perfis.OrderByDescending(p => p.DeProjeto))
            _perfis.Items.Add(perfil);
        // Clearing the items removed the selection, so setting index 0 is a change and fires the
        // handler that fills the stations. With no profiles nothing fires, so the stations come
        // from the alignment alone.
        if (_perfis.Items.Count > 0) _perfis.SelectedIndex = 0;
        else PreencherEstacas();
        Mensagem("", Tom.Neutro);
        Atualizar();
    }

    /// <summary>As estacas que o eixo e o profile escolhido têm em comum.</summary>
    private void PreencherEstacas()
    {
        if (_eixo is null) return;
        var perfil = _perfis.SelectedItem as PerfilDoEixo;
        // The later start and the earlier end form the common range. For example, an alignment
        // from 0 to 500 with a profile from 20 to 480 gives 20 and 480. Each write fires
        // TextChanged and so rebuilds the preview.
        _inicio.Text = StationUtil.FormatStation(Math.Max(_eixo.Inicio, perfil?.Inicio ?? _eixo.Inicio));
        _fim.Text = StationUtil.FormatStation(Math.Min(_eixo.Fim, perfil?.Fim ?? _eixo.Fim));
    }

    private void ClicarEstaca(TextBox caixa)
    {
        if (_eixo is null)
        {
            Mensagem("Selecione o eixo.", Tom.Erro);
            return;
        }
        EstacaClicada? clique = _ambiente.ClicarEstaca(this, _eixo.Chave);
        if (clique is null) return;
        caixa.Text = StationUtil.FormatStation(clique.Estaca);
        _rotuloClique.Text = Textos.EstacaClicada(clique);
    }

    private void EscolherPolilinha()
    {
        PolilinhaEscolhida? polilinha = _ambiente.EscolherPolilinha(this);
        if (polilinha is null) return;
        _polilinha = polilinha;
        // Arcs are searched on the raw points. The distances are indexed by each arc's Inicio as a
        // vertex of the list Limpar returns.
        _achados = ValetaDaPolilinha.ProcurarArcos(polilinha.Pontos);
        IReadOnlyList<double> distancias = Textos.DistanciasAteVertices(ValetaDaPolilinha.Limpar(polilinha.Pontos));
        // Old checkboxes go first, so index k in _arcos again matches _achados[k].
        Componentes.Esvaziar(_arcos);
        for (int k = 0; k < _achados.Count; k++)
        {
            // Arcs are numbered from 1 for the user.
            CheckBox marca = Componentes.Marca(Textos.Arco(k + 1, _achados[k], distancias[_achados[k].Inicio]));
            // O Mono só mede o texto enquanto AutoSize está ligado; QuebrarLinha o desliga antes de medir.
            marca.Size = marca.GetPreferredSize(Size.Empty);
            Componentes.QuebrarLinha(marca, LarguraDoTexto);
            marca.CheckedChanged += (s, e) => Atualizar();
            _arcos.Controls.Add(marca);
        }
        _rotuloPolilinha.Text = Textos.Polilinha(polilinha);
        Mensagem("", Tom.Neutro);
        Atualizar();
    }

    /// <summary>Refaz a prévia com a fonte, o nome, as opções e os campos de agora.</summary>
    private void Atualizar()
    {
        try
        {
            // Only InvalidOperationException becomes the problem text; other exceptions are not
            // caught here.
            _previa = _fonteEixo.Checked ? PreviaDoEixo() : PreviaDaPolilinha();
        }
        catch (InvalidOperationException e)
        {
            _previa = new Previa { Problema = e.Message };
        }
        var linhas = new List<string>();
        if (_previa.Partes.Count > 0) linhas.Add(Textos.Avisos(_previa.Partes));
        if (_previa.OndeMuda is not null)
            linhas.Add("O escoamento muda de sentido: " + _previa.OndeMuda + ". Dividida aí, a valeta fica em "
                + Textos.Quantos(_previa.PartesSeDividir, "parte", "partes") + ".");
        // Warnings and the direction-change note are shown as paragraphs separated by a blank
        // line.
        _rotuloPrevia.Text = string.Join(Environment.NewLine + Environment.NewLine, linhas);
        _rotuloProblema.Text = _previa.Problema ?? "";
        // The button follows the preview, and Adicionar checks the same flag again.
        _adicionar.Enabled = _previa.PodeAdicionar;
    }

    private Previa PreviaDoEixo()
    {
        // Fields are read in order, and the first unreadable one is named in the problem.
        if (!StationUtil.TryParseStation(_inicio.Text, out double inicio)) return Ilegivel("a estaca inicial");
        if (!StationUtil.TryParseStation(_fim.Text, out double fim)) return Ilegivel("a estaca final");
        if (!StationUtil.TryParseDouble(_afastamento.Text, out double afastamento)) return Ilegivel("o afastamento");
        if (!StationUtil.TryParseDouble(_desnivel.Text, out double desnivel)) return Ilegivel("o desnível");
        // MontarDoEixo builds the raw ditch from the drawing; Montagem.DoEixo then applies the
        // name, direction mode, division and the names already listed.
        Valeta bruta = _ambiente.MontarDoEixo(_nome.Text, _eixo, _perfis.SelectedItem as PerfilDoEixo,
            inicio, fim, afastamento, desnivel);
        return Montagem.DoEixo(bruta, _nome.Text, Modo, _dividir.Checked, NomesNaLista);
    }

    private static Previa Ilegivel(string campo) => new() { Problema = "Não foi possível ler " + campo + "." };

    private Previa PreviaDaPolilinha()
    {
        if (_polilinha is null) return new Previa { Problema = "Selecione a polilinha 3D." };
        var convertidos = new List<int>();
        // The index of each checked box is the index of its arc in _achados.
        for (int k = 0; k < _arcos.Controls.Count; k++)
            if (((CheckBox)_arcos.Controls[k]).Checked) convertidos.Add(k);
        return Montagem.DaPolilinha(_nome.Text, _polilinha.Descricao, _polilinha.Pontos, _achados, convertidos,
            Modo, _dividir.Checked, NomesNaLista);
    }

    private void Adicionar()
    {
        if (!_previa.PodeAdicionar) return;
        foreach (Valeta parte in _previa.Partes)
        {
            // The key is the trimmed name, so a name that differs only by surrounding spaces
            // counts as a repeat.
            _itens.Add(new ItemDaLista(parte, parte.Nome.Trim()));
            _lista.Items.Add(Textos.Resumo(parte));
        }
        Mensagem(Textos.Quantos(_previa.Partes.Count, "valeta adicionada", "valetas adicionadas") + " à lista.", Tom.Sucesso);
        // The next free name is picked against the updated list. Changing the text fires
        // Atualizar, so the preview rebuilds under the new name.
        _nome.Text = StationUtil.NextUniqueName(_nome.Text, NomesNaLista);
    }

    private void Remover()
    {
        // The selected row's index is also its index in _itens. With no selection nothing changes.
        int linha = _lista.SelectedIndex;
        if (linha < 0) return;
        _itens.RemoveAt(linha);
        _lista.Items.RemoveAt(linha);
        // Rebuilt because the removed name may be free again.
        Atualizar();
    }

    private void MostrarAvisos()
    {
        using Form janela = new()
        {
            Text = "Avisos das valetas da lista",
            Size = new Size(680, 480),
            StartPosition = FormStartPosition.CenterParent,
            ShowInTaskbar = false,
        };
        // All listed ditches' warnings appear as one read-only text that fills the window.
        janela.Controls.Add(new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            Text = Textos.Avisos(_itens.Select(i => i.Valeta)),
        });
        // ShowDialog does not dispose a form when it closes, so the using declaration disposes it
        // afterwards.
        janela.ShowDialog(this);
    }

    private void Exportar()
    {
        // An empty list stops before the unit check and the file dialog.
        if (_itens.Count == 0)
        {
            Mensagem("A lista está vazia: não há valetas para exportar.", Tom.Erro);
            return;
        }
        string? unidade = _ambiente.ProblemaDeUnidade(out bool bloqueia);
        // A blocking unit problem is shown as an error and nothing is written. The ! relies on a
        // blocking answer always carrying text. A non-blocking problem instead prefixes the
        // success message.
        if (bloqueia)
        {
            Mensagem(unidade!, Tom.Erro);
            return;
        }
        using SaveFileDialog dialogo = new()
        {
            Title = "Exportar CSV do Módulo 04",
            Filter = "CSV (*.csv)|*.csv",
            DefaultExt = "csv",
            FileName = "valetas.csv",
        };
        // Cancelling the dialog leaves the message as it was.
        if (dialogo.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            IReadOnlyList<string> caminhos = Gravar(_itens.Select(i => i.Valeta).ToList(), dialogo.FileName);
            // Only file names are listed, without their folders.
            Mensagem((unidade is null ? "" : unidade + " ")
                + Textos.Quantos(caminhos.Count, "arquivo gravado", "arquivos gravados") + ": "
                + string.Join(", ", caminhos.Select(Path.GetFileName)) + ".", Tom.Sucesso);
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Mensagem(e.Message, Tom.Erro);
        }
    }

    /// <summary>Roda uma ação da janela; o que ela recusa vai para a mensagem, em <see cref="Tom.Erro"/>.</summary>
    private void Tentar(Action acao)
    {
        try
        {
            // Only InvalidOperationException is turned into a message here.
            acao();
        }
        catch (InvalidOperationException e)
        {
            Mensagem(e.Message, Tom.Erro);
        }
    }

    /// <summary>
    /// O grupo de <see cref="Componentes.Grupo"/> com o conteúdo no topo: sob o Mono, um conteúdo
    /// em Dock Fill estica o grupo em vez de o grupo se ajustar a ele.
    /// </summary>
    private static GroupBox Grupo(string titulo, Control conteudo)
    {
        GroupBox grupo = Componentes.Grupo(titulo, conteudo);
        // Set after Componentes.Grupo, so it replaces whatever dock that call gives the content.
        conteudo.Dock = DockStyle.Top;
        return grupo;
    }

    private void Mensagem(string texto, Tom tom)
    {
        _mensagem.Text = texto;
        // Text and colour change together, so an old tone never stays on a new text.
        _mensagem.ForeColor = Componentes.Cor(tom);
    }
}

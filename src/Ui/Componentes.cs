/*
 * Small factories that build the window's controls. Tabela creates an auto-sizing
 * TableLayoutPanel, Linha appends rows to it, and Fileira and Coluna call both to compose
 * single-row or single-column tables. Grupo and Quadro wrap content in a titled frame. Cor maps a
 * Tom to a text colour, QuebrarLinha wraps long button text at a fixed width, and Esvaziar clears
 * a panel and disposes its children.
 */
using System.Drawing;

namespace ValetasCsv.Ui;

/// <summary>
/// Tom de uma mensagem exibida na janela: neutro, de sucesso ou de erro.
/// </summary>
internal enum Tom
{
    Neutro,
    Sucesso,
    Erro,
}

/// <summary>
/// Fabricas pequenas para compor a janela sem repetir propriedades de layout a cada campo.
/// Aqui so existe layout, posicionamento e cores.
/// </summary>
internal static class Componentes
{
    /// <summary>
    /// Fixed colours keep error and success text identical wherever Cor is used; neutral text
    /// follows the system colour instead.
    /// </summary>
    public static readonly Color CorErro    = Color.FromArgb(176,   0,  32);
    public static readonly Color CorSucesso = Color.FromArgb(  0, 110,  50);

    /// <summary>
    /// Cor de exibicao de uma mensagem conforme o <see cref="Tom"/> escolhido.
    /// </summary>
    public static Color Cor(Tom tom) => tom switch
    {
        Tom.Erro    => CorErro,
        Tom.Sucesso => CorSucesso,
        _           => SystemColors.ControlText,
    };

    /// <summary>
    /// Tabela de layout com a quantidade de colunas informada e todas as colunas dimensionadas
    /// pelo conteudo.
    /// </summary>
    public static TableLayoutPanel Tabela(int colunas)
    {
        // RowCount starts at zero because Linha adds every row itself and reads RowCount as the
        // index of the next row.
        TableLayoutPanel tabela = new()
        {
            ColumnCount = colunas,
            RowCount    = 0,
            AutoSize    = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock        = DockStyle.Fill,
            Margin      = Padding.Empty,
            Padding     = Padding.Empty,
        };
        // Each column gets its own AutoSize style, so every column is as wide as its widest
        // control.
        for (int coluna = 0; coluna < colunas; coluna++)
        {
            tabela.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        }
        return tabela;
    }

    /// <summary>
    /// Acrescenta uma linha com os controles informados a partir da coluna zero. O ultimo controle
    /// ocupa as colunas restantes quando ha menos controles que colunas na linha, de modo que fique
    /// alinhado com a coluna maior da tabela.
    /// </summary>
    public static void Linha(TableLayoutPanel tabela, params Control?[] controles)
    {
        // The new row index is the current count. Rows stay consecutive only if they are all added
        // through Linha: with RowCount 2, the controls go to row 2 and RowCount becomes 3.
        int linha = tabela.RowCount;
        tabela.RowCount = linha + 1;
        tabela.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        for (int coluna = 0; coluna < controles.Length; coluna++)
        {
            // A null entry leaves its cell empty but still occupies a column, which lets callers
            // skip cells.
            if (controles[coluna] is null)
            {
                continue;
            }
            tabela.Controls.Add(controles[coluna], coluna, linha);
            // Only the last entry spans. In a 3-column table, Linha(t, rotulo, caixa) puts caixa
            // in column 1 spanning 3 - 1 = 2 columns. If the last entry is null, nothing spans.
            if (coluna == controles.Length - 1 && controles.Length < tabela.ColumnCount)
            {
                tabela.SetColumnSpan(controles[coluna], tabela.ColumnCount - coluna);
            }
        }
    }

    /// <summary>
    /// Tabela com os controles informados em uma unica linha.
    /// </summary>
    public static TableLayoutPanel Fileira(params Control[] controles)
    {
        // The column count equals the control count, so Linha never sets a span here.
        TableLayoutPanel fileira = Tabela(controles.Length);
        // A fileira nao ocupa o painel inteiro; fica ancorada a esquerda.
        fileira.Dock = DockStyle.None;
        fileira.Anchor = AnchorStyles.Left;
        Linha(fileira, controles);
        return fileira;
    }

    /// <summary>
    /// Tabela com os controles informados em uma unica coluna, um abaixo do outro.
    /// </summary>
    public static TableLayoutPanel Coluna(params Control[] controles)
    {
        // Linha is called once per control, so each control lands on its own row.
        TableLayoutPanel coluna = Tabela(1);
        foreach (Control controle in controles)
        {
            Linha(coluna, controle);
        }
        return coluna;
    }

    /// <summary>
    /// Moldura com titulo que se ajusta ao tamanho do conteudo.
    /// </summary>
    public static GroupBox Grupo(string titulo, Control conteudo)
    {
        // GrowAndShrink lets the frame shrink as well as grow when its content changes.
        GroupBox grupo = new()
        {
            Text         = titulo,
            AutoSize     = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock         = DockStyle.Fill,
            Padding      = new Padding(8, 4, 8, 6),
            Margin       = new Padding(0, 0, 0, 6),
        };
        conteudo.Dock = DockStyle.Fill;
        grupo.Controls.Add(conteudo);
        return grupo;
    }

    /// <summary>
    /// Same frame as Grupo but without AutoSize, so its size comes from the parent's layout rather
    /// than from its content.
    /// </summary>
    public static GroupBox Quadro(string titulo, Control conteudo)
    {
        GroupBox grupo = new()
        {
            Text        = titulo,
            Dock        = DockStyle.Fill,
            Padding     = new Padding(8, 4, 8, 6),
            Margin      = new Padding(0, 0, 0, 6),
        };
        conteudo.Dock = DockStyle.Fill;
        grupo.Controls.Add(conteudo);
        return grupo;
    }

    public static Label Rotulo(string texto) => new()
    {
        Text   = texto,
        AutoSize = true,
        Anchor = AnchorStyles.Left,
        Margin = new Padding(3, 4, 6, 4),
    };

    public static Label Dica(string texto) => new()
    {
        Text   = texto,
        AutoSize = true,
        Anchor = AnchorStyles.Left,
        ForeColor = SystemColors.GrayText,
        Margin = new Padding(3, 0, 3, 4),
    };

    public static Label Paragrafo(string texto, Tom tom = Tom.Neutro) => new()
    {
        Text     = texto,
        AutoSize = true,
        Dock     = DockStyle.Fill,
        ForeColor = Cor(tom),
        Margin   = new Padding(3, 3, 3, 6),
    };

    /// <summary>
    /// Opcao mutuamente exclusiva com as demais do mesmo grupo. <paramref name="aoMarcar"/>
    /// so e chamado quando a opcao passa a ficar marcada.
    /// </summary>
    public static RadioButton Opcao(string texto, EventHandler aoMarcar)
    {
        RadioButton opcao = new()
        {
            Text = texto,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 2, 3, 2),
        };
        // CheckedChanged fires on both checking and unchecking. The test drops the event raised by
        // the option being left.
        opcao.CheckedChanged += (s, e) =>
        {
            if (opcao.Checked)
            {
                aoMarcar(s, e);
            }
        };
        return opcao;
    }

    public static CheckBox Marca(string texto) => new()
    {
        Text     = texto,
        AutoSize = true,
        Anchor   = AnchorStyles.Left,
        Margin   = new Padding(3, 2, 3, 4),
    };

    public static Button Botao(string texto, EventHandler clique)
    {
        // GrowOnly together with MinimumSize keeps every button at least 88 by 27 pixels, even
        // with short text.
        Button botao = new()
        {
            Text = texto,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            MinimumSize = new Size(88, 27),
            Padding = new Padding(6, 1, 6, 1),
            Anchor = AnchorStyles.Left,
            UseVisualStyleBackColor = true,
        };
        botao.Click += clique;
        return botao;
    }

    public static TextBox Caixa(int largura, string texto) => new()
    {
        Text = texto,
        Width = largura,
        Anchor = AnchorStyles.Left,
        Margin = new Padding(3, 3, 3, 3),
    };

    /// <summary>
    /// Faz o texto do botao ou da opcao quebrar em mais de uma linha quando nao couber na
    /// largura desejada, fixando a largura e aumentando a altura do controle. Marcas e opcoes
    /// quebradas passam a ser alinhadas pelo topo a esquerda.
    /// </summary>
    public static void QuebrarLinha(ButtonBase botao, int largura)
    {
        // AutoSize is turned off first, so the size set below is kept.
        botao.AutoSize = false;
        Size preferido = botao.GetPreferredSize(Size.Empty);
        if (preferido.Width <= largura)
        {
            botao.Size = preferido;
            return;
        }
        Size texto = TextRenderer.MeasureText(botao.Text, botao.Font);
        // bordas is the space the control adds around its text, such as the check glyph. The wrap
        // width is largura minus this, never below 20.
        int bordas = Math.Max(0, preferido.Width - texto.Width);
        Size quebrado = TextRenderer.MeasureText(
            botao.Text, botao.Font,
            new Size(Math.Max(20, largura - bordas), int.MaxValue),
            TextFormatFlags.WordBreak);
        // The height is the wrapped text height, plus the control's own vertical padding
        // (preferred minus one-line text height), plus 2, never less than the one-line height.
        // Example: preferred 120x17, text 100x15, largura 80 gives bordas 20 and a wrap width of
        // 60; wrapped text 30 high gives a height of 30 + 2 + 2 = 34 and a size of 80x34.
        botao.Size = new Size(largura, Math.Max(preferido.Height, quebrado.Height + Math.Max(0, preferido.Height - texto.Height) + 2));
        // Top-left alignment keeps the glyph beside the first line instead of centred on the
        // multi-line block.
        if (botao is CheckBox marca)
        {
            marca.CheckAlign = ContentAlignment.TopLeft;
            marca.TextAlign  = ContentAlignment.TopLeft;
        }
        else if (botao is RadioButton opcao)
        {
            opcao.CheckAlign = ContentAlignment.TopLeft;
            opcao.TextAlign  = ContentAlignment.TopLeft;
        }
    }

    /// <summary>
    /// Remove os controles de um painel e os libera. Copia a colecao antes de
    /// percorrer para nao editar a que esta sendo percorrida.
    /// </summary>
    public static void Esvaziar(Control painel)
    {
        // Children are disposed only after Clear has detached them from the panel.
        Control[] filhos = new Control[painel.Controls.Count];
        painel.Controls.CopyTo(filhos, 0);
        painel.Controls.Clear();
        foreach (Control filho in filhos)
        {
            filho.Dispose();
        }
    }
}

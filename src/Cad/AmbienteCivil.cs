/*
 * The window's side of the drawing. Every prompt runs inside Editor.StartUserInteraction, so the
 * modal window waits as the host's dialogs do, and a cancelled prompt answers null. What was
 * chosen is known afterwards by its key, the entity's handle, and is opened again from it in a
 * read-only transaction whenever a ditch is built.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;
using ValetasCsv.Core;
using ValetasCsv.Ui;

namespace ValetasCsv.Cad;

/// <summary>
/// O desenho visto pela janela: escolher o eixo, a polilinha e pontos, montar a valeta do eixo e
/// conferir a unidade antes de exportar.
/// </summary>
internal sealed class AmbienteCivil
{
    private readonly Document _documento;

    public AmbienteCivil(Document documento)
    {
        _documento = documento;
    }

    /// <summary>O eixo escolhido no desenho, com os seus perfis; null quando a pessoa cancela.</summary>
    public EixoEscolhido? EscolherEixo(Control janela)
    {
        ObjectId? id = Escolher(janela, "\nSelecione o eixo (alinhamento): ");
        if (id is null) return null;
        using Transaction tr = _documento.Database.TransactionManager.StartTransaction();
        var eixo = tr.GetObject(id.Value, OpenMode.ForRead) as Alignment
            ?? throw new InvalidOperationException("Selecione um eixo (alinhamento) do Civil 3D.");
        var perfis = new List<PerfilDoEixo>();
        foreach (ObjectId perfilId in eixo.GetProfileIds())
        {
            var perfil = (Profile)tr.GetObject(perfilId, OpenMode.ForRead);
            perfis.Add(new PerfilDoEixo(Chave(perfilId), perfil.Name, TipoDoPerfil(perfil.ProfileType),
                perfil.ProfileType == ProfileType.FG, perfil.ProfileType == ProfileType.EG,
                perfil.StartingStation, perfil.EndingStation));
        }
        string equacoes = string.Join(" ", eixo.StationEquations.Select(e =>
            "Equação na estaca " + StationUtil.FormatStation(e.RawStationBack) + ": passa a " + StationUtil.FormatStation(e.StationAhead) + "."));
        return new EixoEscolhido(Chave(id.Value), eixo.Name, eixo.StartingStation, eixo.EndingStation,
            eixo.IsOffsetAlignment, equacoes, perfis);
    }

    /// <summary>A estaca e o afastamento de um ponto clicado, ao longo do eixo; null quando a pessoa cancela.</summary>
    public EstacaClicada? ClicarEstaca(Control janela, string chaveDoEixo)
    {
        PromptPointResult clique;
        using (_documento.Editor.StartUserInteraction(janela))
            clique = _documento.Editor.GetPoint(new PromptPointOptions("\nClique o ponto da estaca: "));
        if (clique.Status != PromptStatus.OK) return null;
        using Transaction tr = _documento.Database.TransactionManager.StartTransaction();
        double estaca = 0, afastamento = 0;
        var eixo = (Alignment)tr.GetObject(Id(chaveDoEixo), OpenMode.ForRead);
        try
        {
            eixo.StationOffset(clique.Value.X, clique.Value.Y, ref estaca, ref afastamento);
        }
        catch (Autodesk.Civil.PointNotOnEntityException)
        {
            throw new InvalidOperationException("O ponto clicado fica fora do eixo " + eixo.Name + ": clique ao lado dele, entre o início e o fim.");
        }
        return new EstacaClicada(estaca, afastamento);
    }

    /// <summary>
    /// A valeta ao longo do eixo e do profile escolhidos. Sem eixo ou sem profile, é o próprio
    /// <see cref="ValetaDoEixo.Montar"/> que recusa.
    /// </summary>
    public Valeta MontarDoEixo(string nome, EixoEscolhido? eixo, PerfilDoEixo? perfil,
        double inicio, double fim, double afastamento, double desnivel)
    {
        using Transaction tr = _documento.Database.TransactionManager.StartTransaction();
        IEixo civil = eixo is null ? null! : new EixoCivil((Alignment)tr.GetObject(Id(eixo.Chave), OpenMode.ForRead));
        IGreide greide = perfil is null ? null! : new GreideCivil((Profile)tr.GetObject(Id(perfil.Chave), OpenMode.ForRead));
        return ValetaDoEixo.Montar(civil, greide, new ParametrosEixo
        {
            Nome = nome,
            Origem = Textos.OrigemDoEixo(eixo?.Nome ?? "", perfil?.Nome ?? "", afastamento, desnivel),
            Inicio = inicio,
            Fim = fim,
            Afastamento = afastamento,
            Desnivel = desnivel,
        });
    }

    /// <summary>
    /// A polilinha 3D escolhida no desenho; null quando a pessoa cancela. O que não é polilinha 3D
    /// aberta é recusado por <see cref="LeitorPolilinha.Ler"/>.
    /// </summary>
    public PolilinhaEscolhida? EscolherPolilinha(Control janela)
    {
        ObjectId? id = Escolher(janela, "\nSelecione a polilinha 3D da valeta: ");
        if (id is null) return null;
        using Transaction tr = _documento.Database.TransactionManager.StartTransaction();
        IReadOnlyList<Ponto3> pontos = LeitorPolilinha.Ler(tr, id.Value);
        return new PolilinhaEscolhida(Chave(id.Value), "Polilinha 3D " + Chave(id.Value), pontos);
    }

    /// <summary>O que a unidade do desenho diz da exportação (ver <see cref="Unidades.Problema"/>).</summary>
    public string? ProblemaDeUnidade(out bool bloqueia) => Unidades.Problema(_documento.Database, out bloqueia);

    private ObjectId? Escolher(Control janela, string mensagem)
    {
        PromptEntityResult escolha;
        using (_documento.Editor.StartUserInteraction(janela))
            escolha = _documento.Editor.GetEntity(new PromptEntityOptions(mensagem));
        return escolha.Status == PromptStatus.OK ? escolha.ObjectId : null;
    }

    private static string Chave(ObjectId id) => id.Handle.ToString();

    private ObjectId Id(string chave)
        => _documento.Database.GetObjectId(false, new Handle(Convert.ToInt64(chave, 16)), 0);

    private static string TipoDoPerfil(ProfileType tipo) => tipo switch
    {
        ProfileType.FG => "projeto",
        ProfileType.EG => "terreno",
        _ => tipo.ToString(),
    };
}

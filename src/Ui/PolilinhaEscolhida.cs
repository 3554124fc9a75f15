/*
 * Immutable records carry the window's selections: a chosen polyline with its points, an alignment
 * with its station range, equations and profiles, and a clicked station with its offset. Records
 * compare by field values, but their list fields compare by reference.
 */
using ValetasCsv.Core;

namespace ValetasCsv.Ui;

/// <summary>
/// Polilinha escolhida como trecho de projeto: chave, descricao exibida e pontos.
/// </summary>
internal sealed record PolilinhaEscolhida(
    string Chave,
    string Descricao,
    IReadOnlyList<Ponto3> Pontos);

/// <summary>
/// Perfil de um eixo: traz, além do nome e do tipo,
/// o intervalo de estacas e a quem ele pertence (projeto e/ou terreno).
/// </summary>
internal sealed record PerfilDoEixo(
    string Chave,
    string Nome,
    string Tipo,
    bool DeProjeto,
    bool DeTerreno,
    double Inicio,
    double Fim)
{
    /// <summary>
    /// Display text is Nome, two spaces, then Tipo in parentheses.
    /// </summary>
    public override string ToString() => $"{Nome}  ({Tipo})";
}

/// <summary>
/// Eixo escolhido, com o intervalo de estacas, as equacoes e os perfis associados.
/// </summary>
internal sealed record EixoEscolhido(
    string Chave,
    string Nome,
    double Inicio,
    double Fim,
    bool DeOffset,
    string Equacoes,
    IReadOnlyList<PerfilDoEixo> Perfis);

/// <summary>Resultado de um clique no desenho, ao longo do eixo: estaca e afastamento.</summary>
internal sealed record EstacaClicada(double Estaca, double Afastamento);

/*
 * Immutable records that describe a ditch bottom. Each segment is straight, arc or spiral and
 * carries its upstream and downstream elevations, and joints lie between consecutive segments.
 * Fields tied to one segment or joint type are filled only for that type and otherwise keep null,
 * zero or the default Lado. Valeta groups the segments and joints with a name, a source
 * identifier, a starting station and non-blocking warnings.
 */
using System.Collections.Generic;

namespace ValetasCsv.Core;

/// <summary>Tipo de trecho do perfil de fundo da valeta.</summary>
internal enum TipoTrecho { Reta, Curva, Espiral }

/// <summary>
/// Tipo decides which nullable fields carry data, so check it before reading Raio, AnguloCentral or
/// the spiral values; record equality compares every field by value.
/// </summary>
internal sealed record Trecho
{
    public TipoTrecho Tipo { get; init; }

    /// <summary>Comprimento do trecho.</summary>
    public double Comprimento { get; init; }

    /// <summary>Cota do fundo na montante (início do trecho), em metros.</summary>
    public double CotaMontante { get; init; }

    /// <summary>Cota do fundo na jusante (fim do trecho), em metros.</summary>
    public double CotaJusante { get; init; }

    /// <summary>Raio do arco do fundo. Preenchido só em trechos de <see cref="TipoTrecho.Curva"/>.</summary>
    public double? Raio { get; init; }

    /// <summary>Ângulo central do arco do fundo, em graus. Preenchido só em trechos de <see cref="TipoTrecho.Curva"/>.</summary>
    public double? AnguloCentral { get; init; }

    /// <summary>Lado da curvatura do perfil de fundo. Preenchido só em trechos de <see cref="TipoTrecho.Curva"/>.</summary>
    public Lado LadoCurva { get; init; }

    /// <summary>
    /// Deflexão total da espiral, em graus. Preenchido só em trechos de <see cref="TipoTrecho.Espiral"/>.
    /// </summary>
    public double? DeflexaoEspiral { get; init; }

    /// <summary>
    /// Estaca do eixo na montante. Preenchido só nos trechos que vêm do eixo.
    /// </summary>
    public double? EixoMontante { get; init; }

    /// <summary>
    /// Estaca do eixo na jusante. Preenchido só nos trechos que vêm do eixo.
    /// </summary>
    public double? EixoJusante { get; init; }
}

/// <summary>Tipo de junção entre dois trechos do perfil de fundo.</summary>
internal enum TipoJuncao { Continua, Vertice, Normal, Queda }

internal sealed record Juncao
{
    /// <summary>
    /// One shared instance for every continuous joint, with Deflexao, Lado and Desnivel at their
    /// defaults; since the record has only init setters, a variant is made with a with expression
    /// rather than by changing this instance.
    /// </summary>
    public static readonly Juncao Continua = new() { Tipo = TipoJuncao.Continua };

    public TipoJuncao Tipo { get; init; }

    /// <summary>Deflexão entre o trecho de montante e o de jusante, em graus.</summary>
    public double Deflexao { get; init; }

    /// <summary>Lado da dobra do perfil. Preenchido só em junções de <see cref="TipoJuncao.Vertice"/>.</summary>
    public Lado Lado { get; init; }

    /// <summary>Degrau, em metros. Preenchido só em junções de <see cref="TipoJuncao.Queda"/>.</summary>
    public double Desnivel { get; init; }
}

/// <summary>
/// Definição de uma valeta: os trechos do fundo e as junções entre eles.
/// </summary>
internal sealed record Valeta
{
    /// <summary>Nome da valeta.</summary>
    public string Nome { get; init; } = null!;

    /// <summary>Identificador da entidade de origem.</summary>
    public string? Origem { get; init; }

    /// <summary>
    /// Trechos, Juncoes and Nome default to null! only to silence nullability warnings, so they
    /// must be set in the initializer or readers will get null.
    /// </summary>
    public IReadOnlyList<Trecho> Trechos { get; init; } = null!;

    /// <summary>Junções entre trechos consecutivos, na ordem em que se sucedem.</summary>
    public IReadOnlyList<Juncao> Juncoes { get; init; } = null!;

    /// <summary>
    /// Left unset, the starting station is 0.
    /// </summary>
    public double EstacaInicial { get; init; }

    /// <summary>Observações não bloqueantes.</summary>
    public IReadOnlyList<string> Avisos { get; init; } = [];
}

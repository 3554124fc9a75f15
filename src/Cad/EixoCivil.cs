/*
 * Adapts a Civil 3D Alignment to IEixo. Name and station range come straight from the alignment,
 * while Pecas is read once in the constructor, so later edits to the alignment do not reach it.
 * Ponto clamps the station and asks PointLocation for the coordinates at the given offset.
 */
using Autodesk.Civil.DatabaseServices;
using ValetasCsv.Core;

namespace ValetasCsv.Cad;

/// <summary>
/// O alinhamento do Civil 3D por trás do IEixo da Core: as peças são lidas uma
/// vez, na construção, e o ponto é o do próprio Civil 3D (PointLocation).
/// </summary>
internal sealed class EixoCivil : IEixo
{
    private readonly Alignment _alinhamento;

    public EixoCivil(Alignment alinhamento)
    {
        _alinhamento = alinhamento;
        Pecas = LerPecas(alinhamento);
    }

    public string Nome => _alinhamento.Name;
    public double Inicio => _alinhamento.StartingStation;
    public double Fim => _alinhamento.EndingStation;
    public IReadOnlyList<PecaEixo> Pecas { get; }

    public Ponto2 Ponto(double estaca, double afastamento)
    {
        // A estaca é limitada ao intervalo real do alinhamento.
        double limitada = Math.Min(Math.Max(estaca, Inicio), Fim);
        double x = 0, y = 0;
        // Example: a station beyond Fim yields the point at Fim with the same offset.
        _alinhamento.PointLocation(limitada, afastamento, ref x, ref y);
        return new Ponto2(x, y);
    }

    private static IReadOnlyList<PecaEixo> LerPecas(Alignment alinhamento)
    {
        var pecas = new List<PecaEixo>();
        foreach (AlignmentEntity entidade in alinhamento.Entities)
        {
            // Every sub-entity becomes a piece. An arc supplies its radius and direction, while
            // lines and spirals get radius 0 and Clockwise false.
            for (int i = 0; i < entidade.SubEntityCount; i++)
            {
                AlignmentSubEntity sub = entidade[i];
                var arco = sub as AlignmentSubEntityArc;
                TipoPeca tipo = TipoPeca.Reta;
                if (arco is not null) tipo = TipoPeca.Arco;
                else if (sub is AlignmentSubEntitySpiral || sub.SubEntityType == AlignmentSubEntityType.Spiral) tipo = TipoPeca.Espiral;
                pecas.Add(new PecaEixo(
                    tipo,
                    sub.StartStation,
                    sub.EndStation,
                    arco is not null ? arco.Radius : 0.0,
                    arco is not null && arco.Clockwise));
            }
        }
        // Pieces are sorted by start station, whatever order the entities are stored in.
        return pecas.OrderBy(p => p.Inicio).ToList();
    }
}

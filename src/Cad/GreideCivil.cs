/*
 * Adapts a Civil 3D Profile to IGreide. Elevation and grade are read from the profile at a station
 * clamped to its range. Quebras is collected once in the constructor, from the entity ends or,
 * failing that, from the PVI stations. When GradeAt throws, the grade is estimated from elevations
 * instead.
 */
using Autodesk.Civil.DatabaseServices;
using ValetasCsv.Core;

namespace ValetasCsv.Cad;

/// <summary>
/// O perfil do Civil 3D por trás do IGreide da Core: cota por ElevationAt e
/// rampa por GradeAt, com as estacas limitadas ao intervalo do perfil; as
/// quebras são as pontas das entidades do perfil (ou as estacas dos PVIs).
/// </summary>
internal sealed class GreideCivil : IGreide
{
    private const double PassoRampa = 0.01;   // passo da diferença central quando GradeAt falha

    private readonly Profile _perfil;

    public GreideCivil(Profile perfil)
    {
        _perfil = perfil;
        Quebras = LerQuebras(perfil);
    }

    public string Nome => _perfil.Name;
    public double Inicio => _perfil.StartingStation;
    public double Fim => _perfil.EndingStation;
    public IReadOnlyList<double> Quebras { get; }

    public double Cota(double estaca) => _perfil.ElevationAt(Limitar(estaca));

    public double Rampa(double estaca)
    {
        double x = Limitar(estaca);
        try
        {
            return _perfil.GradeAt(x);
        }
        catch (Exception)
        {
            // Se GradeAt falhar, a rampa sai da diferença central das cotas.
            double antes = Limitar(x - PassoRampa), depois = Limitar(x + PassoRampa);
            // Both sample stations are clamped, so at the ends the difference becomes one-sided:
            // at Inicio it spans Inicio to Inicio + 0.01. A span below 1e-9 gives grade 0.
            return depois - antes < 1e-9 ? 0.0 : (Cota(depois) - Cota(antes)) / (depois - antes);
        }
    }

    private double Limitar(double estaca) => Math.Min(Math.Max(estaca, Inicio), Fim);

    private static IReadOnlyList<double> LerQuebras(Profile perfil)
    {
        var quebras = new List<double>();
        int entidades = 0;
        try
        {
            entidades = perfil.Entities.Count;                 // retas e curvas verticais do greide
            for (int i = 0; i < entidades; i++)
            {
                ProfileEntity e = perfil.Entities[i];
                // Both ends of each entity are kept, so a station shared by adjacent entities
                // appears twice. The list is neither sorted nor deduplicated here.
                quebras.Add(e.StartStation);
                quebras.Add(e.EndStation);
            }
        }
        catch (Exception)
        {
            // A failure part way through discards the stations already read, so the list comes
            // wholly from entities or wholly from PVIs.
            entidades = 0;
            quebras.Clear();
        }
        if (entidades == 0)                                    // sem entidades: ficam as estacas dos PVIs
        {
            foreach (ProfilePVI pvi in perfil.PVIs)
                quebras.Add(pvi.RawStation);
        }
        return quebras;
    }
}

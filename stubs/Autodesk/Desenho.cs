/*
 * Stand-in of opening a drawing (not the real host): reads the plain-text drawing file, one entity
 * a line after its handle, and an optional unit line; '#' starts a comment. Numbers take a dot for
 * decimals. The syntax is in the README.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.Settings;

namespace Autodesk.AutoCAD.ApplicationServices;

/// <summary>
/// Builds the Database one line at a time, so a Profile line must come after the Alignment whose
/// handle it names, since that alignment is looked up among the objects already read. Bad numbers,
/// an unknown entity, a handle not yet defined and a repeated handle (the dictionary's Add throws)
/// are all rethrown as a FormatException that names the file and line.
/// </summary>
internal static class Desenho
{
    public static Database Ler(string caminho)
    {
        var db = new Database();
        int numero = 0;
        foreach (string linha in File.ReadAllLines(caminho))
        {
            numero++;
            string[] t = linha.Split('#')[0].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0) continue;
            try
            {
                if (t[0] == "unidades")
                {
                    // A unit line replaces the default of Meters that Database starts with, and
                    // the last such line in the file is the one that counts.
                    db.Unidade = (DrawingUnitType)Enum.Parse(typeof(DrawingUnitType), t[1]);
                    continue;
                }
                DBObject objeto = t[1] switch
                {
                    "Polyline3d" => new Polyline3d(t[2] == "fechada", t.Skip(3).Select(Ponto)),
                    "Alignment" => Eixo(t),
                    "Profile" => Perfil(db, t),
                    _ => throw new FormatException("entidade desconhecida \"" + t[1] + "\""),
                };
                objeto.Handle = new Handle(Hexadecimal(t[0]));
                db.Objetos.Add(objeto.Handle.Value, objeto);
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException or KeyNotFoundException)
            {
                throw new FormatException(caminho + ", linha " + numero + ": " + e.Message, e);
            }
        }
        return db;
    }

    private static long Hexadecimal(string handle) => long.Parse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    private static double Numero(string texto) => double.Parse(texto, NumberStyles.Float, CultureInfo.InvariantCulture);

    private static Point3d Ponto(string texto)
    {
        double[] v = texto.Split(',').Select(Numero).ToArray();
        return new Point3d(v[0], v[1], v.Length > 2 ? v[2] : 0);
    }

    /// <summary>handle Alignment nome x,y rumo estacaInicial, then pieces, equations and the offset flag.</summary>
    private static Alignment Eixo(string[] t)
    {
        var pecas = new List<PecaDoEixo>();
        var equacoes = new List<StationEquation>();
        foreach (string[] p in t.Skip(6).Select(x => x.Split(':')))
        {
            switch (p[0])
            {
                case "reta": pecas.Add(new PecaDoEixo(Numero(p[1]), 0, 0)); break;
                case "arco": pecas.Add(new PecaDoEixo(Numero(p[1]), Curvatura(p[2], p[3]), Curvatura(p[2], p[3]))); break;
                case "espiral": pecas.Add(new PecaDoEixo(Numero(p[1]), Curvatura(p[2], p[4]), Curvatura(p[3], p[4]))); break;
                case "equacao": equacoes.Add(new StationEquation(Numero(p[1]), Numero(p[2]))); break;
                case "offset": break;
                default: throw new FormatException("peça desconhecida \"" + p[0] + "\"");
            }
        }
        Point3d origem = Ponto(t[3]);
        return new Alignment(t[2], origem.X, origem.Y, Numero(t[4]), Numero(t[5]), t.Contains("offset"), pecas, equacoes);
    }

    /// <summary>1/R with the side's sign, left positive; a radius of 0 is a straight end.</summary>
    private static double Curvatura(string raio, string lado)
        => Numero(raio) == 0 ? 0 : (lado == "esquerda" ? 1 : lado == "direita" ? -1 : throw new FormatException("lado \"" + lado + "\"")) / Numero(raio);

    /// <summary>handle Profile handleDoEixo nome tipo, then PVIs as estaca:cota[:curva].</summary>
    private static Profile Perfil(Database db, string[] t)
    {
        var eixo = (Alignment)db.Objetos[Hexadecimal(t[2])];
        var pvis = t.Skip(5).Select(x => x.Split(':')).Select(p => new ProfilePVI(Numero(p[0]), Numero(p[1]), p.Length > 2 ? Numero(p[2]) : 0)).ToList();
        var perfil = new Profile(t[3], (ProfileType)Enum.Parse(typeof(ProfileType), t[4]), pvis);
        eixo.Perfis.Add(perfil.ObjectId);
        return perfil;
    }
}

/*
 * Reads the vertex positions of a 3D polyline through the caller's transaction, opening everything
 * for read only. Anything that is not a Polyline3d, or is closed, is rejected with an exception
 * carrying the message for the user.
 */
using Autodesk.AutoCAD.DatabaseServices;
using ValetasCsv.Core;

namespace ValetasCsv.Cad;

/// <summary>
/// Os vértices de uma polilinha 3D, na ordem do desenho, sem os vértices de
/// controle de uma polilinha ajustada.
/// </summary>
internal static class LeitorPolilinha
{
    public static IReadOnlyList<Ponto3> Ler(Transaction tr, ObjectId id)
    {
        var poli = tr.GetObject(id, OpenMode.ForRead) as Polyline3d
            ?? throw new InvalidOperationException("Selecione uma polilinha 3D: a 2D e a LW têm uma cota só para todos os vértices.");
        if (poli.Closed)
            throw new InvalidOperationException("A polilinha está fechada: a valeta precisa de início e fim.");
        var pontos = new List<Ponto3>();
        foreach (ObjectId vid in poli)
        {
            // Entries that do not open as PolylineVertex3d are skipped, as are control vertices
            // below.
            if (tr.GetObject(vid, OpenMode.ForRead) is not PolylineVertex3d v) continue;
            if (v.VertexType == Vertex3dType.ControlVertex) continue;
            pontos.Add(new Ponto3(v.Position.X, v.Position.Y, v.Position.Z));
        }
        return pontos;
    }
}

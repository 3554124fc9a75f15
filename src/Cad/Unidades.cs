/*
 * Checks the Civil 3D drawing unit before export. Metres return null, and any other unit returns a
 * message with bloqueia set. A failure reading the settings returns a warning with bloqueia still
 * false, so export can go on.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.Settings;

namespace ValetasCsv.Cad;

/// <summary>
/// O Módulo 04 trabalha em metros: um desenho em outra unidade bloqueia a
/// exportação; se a unidade não puder ser lida, fica só o aviso.
/// </summary>
internal static class Unidades
{
    public static string? Problema(Database db, out bool bloqueia)
    {
        bloqueia = false;
        try
        {
            DrawingUnitType tipo = CivilDocument.GetCivilDocument(db).Settings.DrawingSettings.UnitZoneSettings.DrawingUnits;
            if (tipo == DrawingUnitType.Meters) return null;
            bloqueia = true;
            return $"O desenho está em {tipo} (configuração do Civil 3D). O Módulo 04 trabalha em metros: abra um desenho em metros.";
        }
        catch (Exception ex)
        {
            return $"Não foi possível ler a unidade do desenho ({ex.Message}). Confira se ele está em metros antes de exportar.";
        }
    }
}

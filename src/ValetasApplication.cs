/*
 * Registers the add-in's load hook and its single command. Loading prints a notice on the active
 * drawing's command line. The command builds an AmbienteCivil from the active document and shows
 * ValetasForm modally, then disposes the window when the dialog closes.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

using ValetasCsv.Cad;
using ValetasCsv.Ui;

namespace ValetasCsv;

/// <summary>
/// Ponto de entrada do plugin. Ao ser carregado, avisa na linha de comando que o comando
/// <c>VALETAS-CSV</c> esta disponivel.
/// </summary>
public sealed class ValetasApplication : IExtensionApplication
{
    public void Initialize()
    {
        // MdiActiveDocument is null when no drawing is open at load time, so the null-conditional
        // call skips the message instead of throwing inside Initialize.
        Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        doc?.Editor.WriteMessage("\nVALETAS-CSV carregado. Digite VALETAS-CSV para exportar as valetas para o Módulo 04.");
    }

    public void Terminate()
    {
    }
}

public sealed class ValetasCommands
{
    /// <summary>
    /// Abre a janela de conversao contra o desenho atual. O comando apenas valida
    /// que existe um documento aberto e delega todo o resto para <see cref="ValetasForm"/>.
    /// </summary>
    [CommandMethod("VALETAS-CSV")]
    public void Run()
    {
        Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            return;
        }
        using ValetasForm janela = new(new AmbienteCivil(doc));
        // A null owner and a false third argument mean AutoCAD does not persist the dialog's size
        // and position between runs.
        Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(null, janela, false);
    }
}

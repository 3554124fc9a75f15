using ValetasCsv.Cad;

// The editor's prompts and the host's command line read the console, which is one for the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValetasCsv.Tests;

/// <summary>Os desenhos de exemplo de stubs/, abertos no stand-in, e as respostas digitadas nos prompts.</summary>
internal static class Desenho
{
    public static string Pasta => AppDomain.CurrentDomain.BaseDirectory;

    public static string Caminho(string arquivo) => Path.Combine(Pasta, arquivo);

    public static AmbienteCivil Abrir(string arquivo = "exemplo.txt")
        => new(Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.Open(Caminho(arquivo)));

    public static void Responder(params string[] linhas)
        => Console.SetIn(new StringReader(string.Join("\n", linhas) + "\n"));
}

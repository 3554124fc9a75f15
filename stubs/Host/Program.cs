/*
 * Stand-in of the AutoCAD Civil 3D program (not the real host). It opens the drawing given, as the
 * active document, loads the add-in as NETLOAD does (Initialize of each IExtensionApplication),
 * finds its [CommandMethod] commands and runs the one typed at the "Comando:" prompt, until the
 * console's input ends. Usage: Host.exe add-in.dll [drawing.txt]
 */
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace Host;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("Uso: Host.exe suplemento.dll [desenho.txt]");
            return 2;
        }
        System.Windows.Forms.Application.EnableVisualStyles();
        if (args.Length > 1) Application.DocumentManager.Open(args[1]);

        var aplicacoes = new List<IExtensionApplication>();
        var comandos = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (Type tipo in Assembly.LoadFrom(args[0]).GetTypes())
        {
            if (typeof(IExtensionApplication).IsAssignableFrom(tipo) && !tipo.IsAbstract)
                aplicacoes.Add((IExtensionApplication)Activator.CreateInstance(tipo));
            foreach (MethodInfo metodo in tipo.GetMethods())
                if (metodo.GetCustomAttribute<CommandMethodAttribute>() is { } comando) comandos[comando.GlobalName] = metodo;
        }
        aplicacoes.ForEach(a => a.Initialize());

        while (true)
        {
            Console.Write("\nComando: ");
            string? linha = Console.ReadLine()?.Trim();
            if (linha is null) break;
            if (linha.Length == 0) continue;
            if (!comandos.TryGetValue(linha, out MethodInfo? metodo))
            {
                Console.Write("Comando desconhecido \"" + linha + "\".");
                continue;
            }
            try
            {
                metodo.Invoke(metodo.IsStatic ? null : Activator.CreateInstance(metodo.DeclaringType), null);
            }
            catch (TargetInvocationException e)
            {
                Console.Write("\nErro em " + linha + ": " + e.InnerException?.Message);
            }
        }
        aplicacoes.ForEach(a => a.Terminate());
        Console.WriteLine();
        return 0;
    }
}

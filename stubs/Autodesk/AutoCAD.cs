/*
 * Stand-in of AutoCAD's .NET API (not the real host): only the members that the add-in in src/
 * calls, under their real names. The drawing is a plain-text file (see Desenho.cs), the command
 * line is the console: messages are written there and prompts read the answer typed there.
 */
using System.Globalization;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute(string globalName) : Attribute
    {
        public string GlobalName { get; } = globalName;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class Document(string name, Database database)
    {
        public string Name { get; } = name;
        public Database Database { get; } = database;
        public Editor Editor { get; } = new(database);
    }

    public sealed class DocumentCollection
    {
        /// <summary>Null while no drawing is open.</summary>
        public Document? MdiActiveDocument { get; private set; }

        /// <summary>Opens a drawing file (the stand-in's plain-text form) as the active document.</summary>
        public Document Open(string fileName)
            => MdiActiveDocument = new Document(Path.GetFileName(fileName), Desenho.Ler(fileName));
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        /// <summary>Shows the form modally over the drawing.</summary>
        public static DialogResult ShowModalDialog(IWin32Window? owner, Form formToShow, bool persistSizeAndPosition)
            => formToShow.ShowDialog(owner);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new();
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public readonly struct Point3d(double x, double y, double z)
    {
        public double X { get; } = x;
        public double Y { get; } = y;
        public double Z { get; } = z;
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public readonly struct Handle(long value)
    {
        public long Value { get; } = value;
        public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
    }

    /// <summary>Here an id carries the object it names.</summary>
    public readonly struct ObjectId
    {
        internal ObjectId(DBObject objeto) => Objeto = objeto;
        internal DBObject Objeto { get; }
        public Handle Handle => Objeto.Handle;
    }

    public sealed class ObjectIdCollection : List<ObjectId>
    {
    }

    public enum OpenMode { ForRead, ForWrite, ForNotify }

    public abstract class DBObject
    {
        public Handle Handle { get; internal set; }
        public ObjectId ObjectId => new(this);
    }

    public abstract class Entity : DBObject
    {
    }

    /// <summary>The drawing's objects by handle, and its unit.</summary>
    public sealed class Database
    {
        internal readonly Dictionary<long, DBObject> Objetos = new();
        internal Autodesk.Civil.Settings.DrawingUnitType Unidade = Autodesk.Civil.Settings.DrawingUnitType.Meters;

        public TransactionManager TransactionManager => new();

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
            => Objetos.TryGetValue(objHandle.Value, out DBObject? objeto)
                ? objeto.ObjectId
                : throw new InvalidOperationException("eUnknownHandle: " + objHandle);
    }

    public sealed class TransactionManager
    {
        public Transaction StartTransaction() => new();
    }

    /// <summary>Nothing here is written back, so a transaction only opens objects.</summary>
    public sealed class Transaction : IDisposable
    {
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.Objeto;
        public void Commit() { }
        public void Dispose() { }
    }

    public enum Vertex3dType { SimpleVertex, ControlVertex, FitVertex }

    public sealed class PolylineVertex3d : Entity
    {
        internal PolylineVertex3d(Point3d position) => Position = position;
        public Point3d Position { get; }
        public Vertex3dType VertexType => Vertex3dType.SimpleVertex;
    }

    /// <summary>Enumerates the ids of its vertices, in drawing order.</summary>
    public sealed class Polyline3d : Entity, IEnumerable<ObjectId>
    {
        private readonly List<PolylineVertex3d> _vertices;

        internal Polyline3d(bool closed, IEnumerable<Point3d> vertices)
        {
            Closed = closed;
            _vertices = vertices.Select(p => new PolylineVertex3d(p)).ToList();
        }

        public bool Closed { get; }

        public IEnumerator<ObjectId> GetEnumerator() => _vertices.Select(v => v.ObjectId).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { OK, Cancel, None, Error }

    public sealed class PromptEntityOptions(string message)
    {
        public string Message { get; set; } = message;
    }

    public sealed class PromptPointOptions(string message)
    {
        public string Message { get; set; } = message;
    }

    public sealed class PromptEntityResult(PromptStatus status, ObjectId objectId)
    {
        public PromptStatus Status { get; } = status;
        public ObjectId ObjectId { get; } = objectId;
    }

    public sealed class PromptPointResult(PromptStatus status, Point3d value)
    {
        public PromptStatus Status { get; } = status;
        public Point3d Value { get; } = value;
    }

    /// <summary>
    /// The host hides its modal dialog while the user works in the drawing; hiding a form shown by
    /// ShowDialog would close it here, so the stand-in only disables it until the prompt ends.
    /// </summary>
    public sealed class EditorUserInteraction : IDisposable
    {
        private readonly Control _janela;

        internal EditorUserInteraction(Control janela)
        {
            _janela = janela;
            _janela.Enabled = false;
        }

        public void End() => _janela.Enabled = true;
        public void Dispose() => End();
    }

    /// <summary>The command line: the console. An empty answer (or the end of input) cancels a prompt.</summary>
    public sealed class Editor
    {
        private readonly Database _database;

        internal Editor(Database database) => _database = database;

        public void WriteMessage(string message) => Console.Write(message);

        public EditorUserInteraction StartUserInteraction(Control modalForm) => new(modalForm);

        /// <summary>An entity is picked by typing its handle.</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string? resposta = Perguntar(options.Message);
                if (resposta is null) return new PromptEntityResult(PromptStatus.Cancel, default);
                if (long.TryParse(resposta, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long handle)
                    && _database.Objetos.TryGetValue(handle, out DBObject? objeto))
                    return new PromptEntityResult(PromptStatus.OK, objeto.ObjectId);
                WriteMessage("\nNenhum objeto com o handle \"" + resposta + "\".");
            }
        }

        /// <summary>A point is typed as x,y or x,y,z, with a dot for decimals.</summary>
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                string? resposta = Perguntar(options.Message);
                if (resposta is null) return new PromptPointResult(PromptStatus.Cancel, default);
                double[] v = resposta.Split(',').Select(t => double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : double.NaN).ToArray();
                if (v.Length is 2 or 3 && !v.Any(double.IsNaN))
                    return new PromptPointResult(PromptStatus.OK, new Point3d(v[0], v[1], v.Length == 3 ? v[2] : 0));
                WriteMessage("\nPonto inválido: digite x,y.");
            }
        }

        private string? Perguntar(string mensagem)
        {
            WriteMessage(mensagem);
            string? resposta = Console.ReadLine()?.Trim();
            return string.IsNullOrEmpty(resposta) ? null : resposta;
        }
    }
}

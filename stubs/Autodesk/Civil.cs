/*
 * Stand-in of Civil 3D's .NET API (not the real host): only the members that the add-in in src/
 * calls, under their real names. An alignment is a chain of pieces whose curvature runs linearly
 * along each one (a line, an arc or a spiral) from a start point and direction; points, stations
 * and offsets are computed from that geometry, offsets positive to the right. A profile is its
 * PVIs, with a symmetric parabola of the given length at each one.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.Settings;

namespace Autodesk.Civil
{
    /// <summary>Thrown for a point outside the entity, such as a point beyond an alignment's ends.</summary>
    public class PointNotOnEntityException(string message) : SystemException(message)
    {
    }
}

namespace Autodesk.Civil.Settings
{
    public enum DrawingUnitType { Meters = 2, Feet = 30 }

    public sealed class SettingsUnitZone(DrawingUnitType drawingUnits)
    {
        public DrawingUnitType DrawingUnits { get; } = drawingUnits;
    }

    public sealed class SettingsDrawing(SettingsUnitZone unitZoneSettings)
    {
        public SettingsUnitZone UnitZoneSettings { get; } = unitZoneSettings;
    }

    public sealed class SettingsRoot(SettingsDrawing drawingSettings)
    {
        public SettingsDrawing DrawingSettings { get; } = drawingSettings;
    }
}

namespace Autodesk.Civil.ApplicationServices
{
    public sealed class CivilDocument
    {
        private CivilDocument(Database db) => Settings = new SettingsRoot(new SettingsDrawing(new SettingsUnitZone(db.Unidade)));

        public SettingsRoot Settings { get; }

        public static CivilDocument GetCivilDocument(Database db) => new(db);
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public enum AlignmentSubEntityType { Line, Arc, Spiral }

    public class AlignmentSubEntity
    {
        internal AlignmentSubEntity(AlignmentSubEntityType tipo, double inicio, double fim)
        {
            SubEntityType = tipo;
            StartStation = inicio;
            EndStation = fim;
        }

        public AlignmentSubEntityType SubEntityType { get; }
        public double StartStation { get; }
        public double EndStation { get; }
    }

    public sealed class AlignmentSubEntityArc : AlignmentSubEntity
    {
        internal AlignmentSubEntityArc(double inicio, double fim, double raio, bool horario)
            : base(AlignmentSubEntityType.Arc, inicio, fim)
        {
            Radius = raio;
            Clockwise = horario;
        }

        public double Radius { get; }
        public bool Clockwise { get; }
    }

    public sealed class AlignmentSubEntitySpiral : AlignmentSubEntity
    {
        /// <summary>
        /// A spiral here has only its type and stations, unlike Civil 3D's spiral sub-entity, which
        /// also gives its radii and length.
        /// </summary>
        internal AlignmentSubEntitySpiral(double inicio, double fim) : base(AlignmentSubEntityType.Spiral, inicio, fim) { }
    }

    /// <summary>Here each entity holds one sub-entity.</summary>
    public sealed class AlignmentEntity
    {
        private readonly AlignmentSubEntity _sub;

        internal AlignmentEntity(AlignmentSubEntity sub) => _sub = sub;

        public int SubEntityCount => 1;
        public AlignmentSubEntity this[int index] => index == 0 ? _sub : throw new ArgumentOutOfRangeException(nameof(index));
    }

    public sealed class StationEquation(double rawStationBack, double stationAhead)
    {
        public double RawStationBack { get; } = rawStationBack;
        public double StationAhead { get; } = stationAhead;
    }

    /// <summary>A piece of the alignment: length and curvature (1/R, positive to the left) at its two ends.</summary>
    internal sealed class PecaDoEixo(double comprimento, double curvaturaInicial, double curvaturaFinal)
    {
        public double Comprimento { get; } = comprimento;
        public double CurvaturaInicial { get; } = curvaturaInicial;
        public double CurvaturaFinal { get; } = curvaturaFinal;
    }

    public sealed class Alignment : Entity
    {
        private readonly double _x, _y, _rumo;
        private readonly List<PecaDoEixo> _pecas;

        internal Alignment(string nome, double x, double y, double rumoGraus, double estacaInicial, bool deOffset,
            List<PecaDoEixo> pecas, List<StationEquation> equacoes)
        {
            Name = nome;
            _x = x;
            _y = y;
            _rumo = rumoGraus * Math.PI / 180;
            _pecas = pecas;
            StartingStation = estacaInicial;
            EndingStation = estacaInicial + pecas.Sum(p => p.Comprimento);
            IsOffsetAlignment = deOffset;
            StationEquations = equacoes;
            double estaca = estacaInicial;
            foreach (PecaDoEixo p in pecas)
            {
                double fim = estaca + p.Comprimento;
                Entities.Add(new AlignmentEntity(
                    p.CurvaturaInicial != p.CurvaturaFinal ? new AlignmentSubEntitySpiral(estaca, fim)
                    : p.CurvaturaInicial != 0 ? new AlignmentSubEntityArc(estaca, fim, 1 / Math.Abs(p.CurvaturaInicial), p.CurvaturaInicial < 0)
                    : new AlignmentSubEntity(AlignmentSubEntityType.Line, estaca, fim)));
                estaca = fim;
            }
        }

        public string Name { get; }
        public double StartingStation { get; }
        public double EndingStation { get; }
        public bool IsOffsetAlignment { get; }
        public IReadOnlyList<StationEquation> StationEquations { get; }
        public List<AlignmentEntity> Entities { get; } = new();
        internal ObjectIdCollection Perfis { get; } = new();

        public ObjectIdCollection GetProfileIds() => Perfis;

        public void PointLocation(double station, double offset, ref double easting, ref double northing)
        {
            if (station < StartingStation - 1e-6 || station > EndingStation + 1e-6)
                throw new ArgumentOutOfRangeException(nameof(station), "PointNotOnEntity");
            (double x, double y, double rumo) = Pose(station);
            easting = x + offset * Math.Sin(rumo);
            northing = y - offset * Math.Cos(rumo);
        }

        /// <summary>
        /// The station of the nearest point of the alignment, and the offset to it; a point before the
        /// start or past the end of the alignment is not on it.
        /// </summary>
        public void StationOffset(double easting, double northing, ref double station, ref double offset)
        {
            double Distancia(double s)
            {
                (double x, double y, _) = Pose(s);
                return Math.Sqrt((x - easting) * (x - easting) + (y - northing) * (y - northing));
            }
            // The nearest metre, then a golden-section search a metre either side of it.
            double melhor = StartingStation, menor = double.MaxValue;
            for (double s = StartingStation; s < EndingStation + 1; s += 1)
            {
                double estaca = Math.Min(s, EndingStation), distancia = Distancia(estaca);
                if (distancia < menor) (melhor, menor) = (estaca, distancia);
            }
            double a = Math.Max(StartingStation, melhor - 1), b = Math.Min(EndingStation, melhor + 1);
            double razao = (Math.Sqrt(5) - 1) / 2;
            for (int i = 0; i < 60; i++)
            {
                double c = b - razao * (b - a), d = a + razao * (b - a);
                if (Distancia(c) < Distancia(d)) b = d; else a = c;
            }
            station = (a + b) / 2;
            (double px, double py, double rumo) = Pose(station);
            double adiante = (easting - px) * Math.Cos(rumo) + (northing - py) * Math.Sin(rumo);
            if ((station - StartingStation < 1e-6 && adiante < -1e-6) || (EndingStation - station < 1e-6 && adiante > 1e-6))
                throw new PointNotOnEntityException("PointNotOnEntity");
            offset = (easting - px) * Math.Sin(rumo) - (northing - py) * Math.Cos(rumo);
        }

        /// <summary>Point and direction on the alignment at a station, by Simpson's rule along the piece.</summary>
        private (double X, double Y, double Rumo) Pose(double estaca)
        {
            double x = _x, y = _y, rumo = _rumo, resto = Math.Max(0, estaca - StartingStation);
            for (int i = 0; i < _pecas.Count; i++)
            {
                PecaDoEixo p = _pecas[i];
                double s = i == _pecas.Count - 1 ? resto : Math.Min(resto, p.Comprimento);
                double Rumo(double u) => rumo + p.CurvaturaInicial * u + (p.CurvaturaFinal - p.CurvaturaInicial) * u * u / (2 * p.Comprimento);
                int n = 2 * Math.Max(1, (int)Math.Ceiling(s));
                double h = s / n, somaX = 0, somaY = 0;
                for (int k = 0; k <= n; k++)
                {
                    double peso = k == 0 || k == n ? 1 : k % 2 == 1 ? 4 : 2;
                    somaX += peso * Math.Cos(Rumo(k * h));
                    somaY += peso * Math.Sin(Rumo(k * h));
                }
                x += somaX * h / 3;
                y += somaY * h / 3;
                rumo = Rumo(s);
                resto -= s;
                if (resto <= 0) break;
            }
            return (x, y, rumo);
        }
    }

    public enum ProfileType { EG = 0, FG = 1, Superimposed = 2, File = 3, CorridorFeature = 4, OffsetProfile = 6, CurbReturnProfile = 7 }

    public sealed class ProfilePVI(double rawStation, double elevation, double verticalCurveLength)
    {
        public double RawStation { get; } = rawStation;
        public double Elevation { get; } = elevation;
        internal double Curva { get; } = verticalCurveLength;
    }

    /// <summary>A tangent or a vertical curve of the profile, between two stations.</summary>
    public sealed class ProfileEntity(double startStation, double endStation)
    {
        public double StartStation { get; } = startStation;
        public double EndStation { get; } = endStation;
    }

    public sealed class Profile : Entity
    {
        internal Profile(string nome, ProfileType tipo, List<ProfilePVI> pvis)
        {
            Name = nome;
            ProfileType = tipo;
            PVIs = pvis;
            // A tangent up to each PVI's curve (or to the PVI itself), then the curve.
            double inicio = pvis[0].RawStation;
            for (int i = 1; i < pvis.Count; i++)
            {
                double meia = i < pvis.Count - 1 ? pvis[i].Curva / 2 : 0;
                Entities.Add(new ProfileEntity(inicio, pvis[i].RawStation - meia));
                if (meia > 0) Entities.Add(new ProfileEntity(pvis[i].RawStation - meia, pvis[i].RawStation + meia));
                inicio = pvis[i].RawStation + meia;
            }
        }

        public string Name { get; }
        public ProfileType ProfileType { get; }
        public double StartingStation => PVIs[0].RawStation;
        public double EndingStation => PVIs[PVIs.Count - 1].RawStation;
        public IReadOnlyList<ProfilePVI> PVIs { get; }
        public List<ProfileEntity> Entities { get; } = new();

        public double ElevationAt(double station) => Avaliar(station).Cota;

        public double GradeAt(double station) => Avaliar(station).Rampa;

        private double RampaDepois(int i) => (PVIs[i + 1].Elevation - PVIs[i].Elevation) / (PVIs[i + 1].RawStation - PVIs[i].RawStation);

        private (double Cota, double Rampa) Avaliar(double estaca)
        {
            if (estaca < StartingStation - 1e-6 || estaca > EndingStation + 1e-6)
                throw new ArgumentOutOfRangeException(nameof(estaca), "Estaca fora do profile.");
            for (int i = 1; i < PVIs.Count - 1; i++)
            {
                ProfilePVI v = PVIs[i];
                double inicio = v.RawStation - v.Curva / 2;
                if (v.Curva <= 0 || estaca < inicio || estaca > v.RawStation + v.Curva / 2) continue;
                double g1 = RampaDepois(i - 1), g2 = RampaDepois(i), x = estaca - inicio;
                return (v.Elevation - g1 * v.Curva / 2 + g1 * x + (g2 - g1) * x * x / (2 * v.Curva), g1 + (g2 - g1) * x / v.Curva);
            }
            int j = 0;
            while (j < PVIs.Count - 2 && estaca > PVIs[j + 1].RawStation) j++;
            double g = RampaDepois(j);
            return (PVIs[j].Elevation + g * (estaca - PVIs[j].RawStation), g);
        }
    }
}

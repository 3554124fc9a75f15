/*
 * Plane geometry helpers in metres and radians. They cover points, distances and bearings measured
 * counterclockwise from east. Angles are wrapped to (-π, π], and the side of a turn comes from its
 * sign. They also find the circle through three points and the radius of a curve offset from the
 * alignment arc.
 */
using System;

namespace ValetasCsv.Core;

/// <summary>Lado de um giro ou de uma curva: esquerda (anti-horário), direita (horário) ou nenhum.</summary>
internal enum Lado { Nenhum, Esquerda, Direita }

/// <summary>Primitivas de geometria plana, em unidades do Civil (metros, radianos).</summary>
internal readonly record struct Ponto2(double X, double Y);

/// <summary>Ponto 3D no mesmo sistema plano do eixo: Y é o norte e Z é a cota.</summary>
internal readonly record struct Ponto3(double X, double Y, double Z)
{
    /// <summary>
    /// Plano drops Z so 3D points can be passed to the 2D helpers below.
    /// </summary>
    public Ponto2 Plano => new(X, Y);
}

internal static class Geometria
{
    public const double Grau = Math.PI / 180d;

    public static double Distancia(Ponto2 a, Ponto2 b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Rumo de <paramref name="a"/> para <paramref name="b"/>, em radianos (0 = leste).</summary>
    public static double Direcao(Ponto2 a, Ponto2 b)
        => Math.Atan2(b.Y - a.Y, b.X - a.X);

    /// <summary>Um ângulo no intervalo (-π, π].</summary>
    public static double Normalizar(double radianos)
    {
        // IEEERemainder returns a value in [-π, π], so only -π needs moving to keep the range
        // half-open; for example 3π gives -π here, which becomes π.
        var angulo = Math.IEEERemainder(radianos, 2d * Math.PI);
        return angulo <= -Math.PI ? angulo + 2d * Math.PI : angulo;
    }

    /// <summary>
    /// Giro entre duas direções, tomado no menor arco (-π, π].
    /// Positivo no sentido anti-horário (<see cref="Lado.Esquerda"/>).
    /// </summary>
    public static double Giro(double antes, double depois)
        => Normalizar(depois - antes);

    /// <summary>
    /// The comparison is exact, with no tolerance, so only a turn of exactly zero yields
    /// Lado.Nenhum.
    /// </summary>
    public static Lado LadoDoGiro(double giro)
        => giro > 0 ? Lado.Esquerda : giro < 0 ? Lado.Direita : Lado.Nenhum;

    /// <summary>
    /// Nenhum and any value other than the two sides map to Nenhum.
    /// </summary>
    public static Lado Oposto(Lado lado) => lado switch
    {
        Lado.Esquerda => Lado.Direita,
        Lado.Direita => Lado.Esquerda,
        _ => Lado.Nenhum
    };

    /// <summary>
    /// Circunferência por três pontos, pelo determinante de Cramer.
    /// Devolve falso quando os pontos são colineares.
    /// </summary>
    public static bool Circulo(Ponto2 a, Ponto2 b, Ponto2 c, out Ponto2 centro, out double raio)
    {
        // Translates b and c so that a is the origin; the centre is solved as an offset from a and
        // shifted back afterwards.
        var bx = b.X - a.X;
        var by = b.Y - a.Y;
        var cx = c.X - a.X;
        var cy = c.Y - a.Y;
        var determinante = 2d * (bx * cy - by * cx);

        // The collinearity threshold scales with the squared size of the triangle, so long and
        // short chords are judged alike; below 1 m the absolute 1e-12 applies.
        var escala = Math.Max(1d, Math.Max(Math.Sqrt(bx * bx + by * by),
                                           Math.Sqrt(cx * cx + cy * cy)));
        if (Math.Abs(determinante) < 1e-12 * escala * escala)
        {
            centro = default;
            raio = 0;
            return false;
        }

        var b2 = bx * bx + by * by;
        var c2 = cx * cx + cy * cy;

        // Worked case: a=(0,0), b=(2,0), c=(0,2) gives determinante 8 and b2=c2=4, so both offsets
        // are 1, the centre is (1,1) and raio is √2.
        var deslocamentoX = (cy * b2 - by * c2) / determinante;
        var deslocamentoY = (bx * c2 - cx * b2) / determinante;
        centro = new Ponto2(a.X + deslocamentoX, a.Y + deslocamentoY);
        raio = Math.Sqrt(deslocamentoX * deslocamentoX + deslocamentoY * deslocamentoY);
        return true;
    }

    /// <summary>
    /// Raio do círculo concêntrico afastado por <paramref name="afastamento"/> do arco do eixo.
    /// Em curva horária o afastamento positivo fica do lado de dentro; em curva anti-horária,
    /// o negativo.
    /// </summary>
    public static double RaioNoAfastamento(double raioDoEixo, double afastamento, bool horario)
    {
        // Para dentro da curva o raio diminui; para fora, aumenta.
        var dentro = horario ? afastamento > 0 : afastamento < 0;
        // Example: with raioDoEixo 100 and afastamento 3 on a clockwise curve the result is 97; on
        // a counterclockwise curve it is 103.
        return dentro
            ? raioDoEixo - Math.Abs(afastamento)
            : raioDoEixo + Math.Abs(afastamento);
    }
}

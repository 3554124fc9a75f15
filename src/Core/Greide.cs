/*
 * Adds stations to a grade line between l and r by recursive bisection. Each interval is first
 * split at any interior point where g.Rampa changes sign. If there is none, it is split at its
 * midpoint when g.Cota there strays from the straight chord by more than tolCorda. Stations come
 * out in recursion order and are sorted at the end, and l and r themselves are never returned.
 */
using System;
using System.Collections.Generic;

namespace ValetasCsv.Core;

/// <summary>O greide (profile) sob a valeta: cota e rampa por estaca, no intervalo de Inicio a Fim.</summary>
internal interface IGreide
{
    string Nome { get; }
    double Inicio { get; }
    double Fim { get; }
    /// <summary>Estacas onde o greide quebra (pontas das rampas e das curvas verticais).</summary>
    IReadOnlyList<double> Quebras { get; }
    double Cota(double estaca);
    double Rampa(double estaca);
}

/// <summary>
/// Refinamento das estacas ao longo do greide.
/// </summary>
internal static class Greide
{
    /// <summary>
    /// Estacas adicionais pedidas pelo greide em (<paramref name="l"/>, <paramref name="r"/>):
    /// os extremos da rampa e os pontos médios onde o greide se afasta da corda mais que
    /// <paramref name="tolCorda"/>, enquanto o intervalo passa de duas vezes
    /// <paramref name="passoMin"/>. Estacas em ordem crescente.
    /// </summary>
    public static List<double> Refinar(IGreide g, double l, double r, double tolCorda, double passoMin)
    {
        // Both recursive branches append to this one list, which is why it is sorted afterwards.
        var fixos = new List<double>();
        RefinarIntervalo(g, l, r, tolCorda, passoMin, fixos, 0);
        fixos.Sort();
        return fixos;
    }

    private static void RefinarIntervalo(IGreide g, double l, double r, double tolCorda,
                                         double passoMin, List<double> saida, int profundidade)
    {
        // Depth over 40 or an interval under 0.02 m stops all splitting, including the search for
        // extremes, whatever passoMin is.
        if (profundidade > 40 || r - l < 2d * 0.01)
            return;

        // Extremes are added before the chord test, so sign-change stations appear even where the
        // chord fits or the interval is shorter than 2·passoMin.
        if (Extremo(g, l, r, out var extremo))
        {
            saida.Add(extremo);
            RefinarIntervalo(g, l, extremo, tolCorda, passoMin, saida, profundidade + 1);
            RefinarIntervalo(g, extremo, r, tolCorda, passoMin, saida, profundidade + 1);
            return;
        }

        if (r - l < 2d * passoMin)
            return;

        var meio = 0.5 * (l + r);
        // Example: Cota(l)=10, Cota(r)=12 and Cota(meio)=11.05 give a 0.05 deviation; with
        // tolCorda 0.02 the midpoint is added.
        if (Math.Abs(g.Cota(meio) - 0.5 * (g.Cota(l) + g.Cota(r))) <= tolCorda)
            return;

        saida.Add(meio);
        RefinarIntervalo(g, l, meio, tolCorda, passoMin, saida, profundidade + 1);
        RefinarIntervalo(g, meio, r, tolCorda, passoMin, saida, profundidade + 1);
    }

    /// <summary>Extremo da rampa no interior de (<paramref name="l"/>, <paramref name="r"/>).</summary>
    private static bool Extremo(IGreide g, double l, double r, out double estaca)
    {
        estaca = 0;
        // Samples sit 1 mm, or a tenth of a short interval, inside the ends, so a sign change
        // exactly at l or r is not reported again.
        var margem = Math.Min(0.001, (r - l) / 10d);
        var a = l + margem;
        var b = r - margem;
        var rampaA = g.Rampa(a);
        var rampaB = g.Rampa(b);
        // A slope near zero at either sample, or equal signs, means no bracketed change; an even
        // number of changes inside the interval goes unseen.
        if (Math.Abs(rampaA) < 1e-9 || Math.Abs(rampaB) < 1e-9 ||
            Math.Sign(rampaA) == Math.Sign(rampaB))
        {
            return false;
        }

        // Bisection keeps a on the same sign as rampaA and stops after 80 steps or once the
        // bracket is under 0.1 mm.
        for (var i = 0; i < 80 && b - a > 1e-4; i++)
        {
            var m = 0.5 * (a + b);
            var rampaM = g.Rampa(m);
            if (Math.Abs(rampaM) < 1e-12)
            {
                a = b = m;
                break;
            }
            if (Math.Sign(rampaM) == Math.Sign(rampaA)) a = m; else b = m;
        }

        estaca = 0.5 * (a + b);
        // A result within 1 cm of either end is rejected, which avoids a station almost on top of
        // an existing one.
        return estaca - l > 0.01d && r - estaca > 0.01d;
    }
}

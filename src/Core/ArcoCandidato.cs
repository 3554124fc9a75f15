namespace ValetasCsv.Core
{
    /// <summary>
    /// Uma sequência de cordas da polilinha (vértices <see cref="Inicio"/> a <see cref="Fim"/>)
    /// que cabe numa circunferência.
    /// </summary>
    internal sealed record ArcoCandidato(int Inicio, int Fim, double Raio, double AnguloGraus, Lado Lado);
}

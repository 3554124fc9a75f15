/*
 * Immutable record filled by Montagem, where a null Problema marks success and the defaults cover
 * previews that fail before any part exists.
 */
namespace ValetasCsv.Core
{
    /// <summary>
    /// A prévia de uma valeta, qualquer que seja a fonte: as partes prontas, onde o sentido
    /// muda, em quantas partes ela ficaria se dividida e o problema que impede adicioná-la.
    /// </summary>
    internal sealed record Previa
    {
        /// <summary>
        /// Empty by default, so a problem-only preview has no parts and PodeAdicionar stays false.
        /// </summary>
        public IReadOnlyList<Valeta> Partes { get; init; } = new Valeta[0];
        public string OndeMuda { get; init; }
        public int PartesSeDividir { get; init; } = 1;
        public string Problema { get; init; }

        /// <summary>Sem problema e com pelo menos uma parte.</summary>
        public bool PodeAdicionar => Problema == null && Partes.Count > 0;
    }
}

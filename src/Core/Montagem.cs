/*
 * Builds the preview of one ditch from either a drawn polyline or a ready-made axis, funnelling
 * both into the shared Orientar step. The polyline path splits the arc candidates by position into
 * converted and refused ones, builds the ditch through ValetaDaPolilinha.Montar, and turns a
 * construction failure into a preview that carries only the problem. Orientar then applies the
 * direction mode, names the resulting parts against the names already listed, and keeps the first
 * problem export would reject. The ditch gets the trimmed name or SemNome, while the export check
 * receives the raw name.
 */
namespace ValetasCsv.Core
{
    /// <summary>
    /// Monta a prévia de UMA valeta, a partir de qualquer uma das duas fontes do plug-in.
    /// A prévia é o mesmo registro (<see cref="Previa"/>) qualquer que seja a fonte.
    /// </summary>
    internal static class Montagem
    {
        /// <summary>
        /// O nome que a valeta leva quando não chega um.
        /// </summary>
        public const string SemNome = "(sem nome)";

        /// <summary>
        /// Caminho 2: a valeta é uma polilinha no desenho, em coordenadas reais.
        /// Os arcos marcados em <paramref name="convertidos"/> entram como curvas; os demais
        /// ficam como vértices e geram um aviso.
        /// </summary>
        public static Previa DaPolilinha(
            string nome,
            string origem,
            IReadOnlyList<Ponto3> pontos,
            IReadOnlyList<ArcoCandidato> achados,
            IReadOnlyCollection<int> convertidos,
            ModoSentido modo,
            bool dividir,
            IReadOnlyCollection<string> nomesNaLista)
        {
            // A null candidate list means no arcs at all; a null selection means every candidate
            // is refused and reported in the warning.
            var candidatos = achados ?? new ArcoCandidato[0];
            var marcados = convertidos ?? new int[0];
            // Selection is by position in achados, not by vertex index: convertidos holding 0 and
            // 2 keeps the first and third candidates as curves.
            var aceitos = candidatos.Where((a, i) => marcados.Contains(i)).ToList();
            var recusados = candidatos.Where((a, i) => !marcados.Contains(i)).ToList();
            Valeta feito;
            try
            {
                // Only the accepted arcs reach Montar, so the chords of refused arcs stay straight
                // pieces joined by vertex junctions.
                feito = ValetaDaPolilinha.Montar(NomeDaPrevia(nome), pontos, aceitos);
            }
            catch (InvalidOperationException e)
            {
                // Montar throws this for fewer than two distinct vertices or no plan length; the
                // preview then has no parts, so it cannot be added. Other exception types
                // propagate.
                return new Previa { Problema = e.Message };
            }
            // Null when nothing was refused, which leaves Avisos as Montar built them.
            var aviso = ValetaDaPolilinha.AvisoDeArcosRecusados(recusados);
            // A origem da leitura, quando chega, substitui a que Montar deu.
            var bruta = feito with
            {
                Origem = string.IsNullOrWhiteSpace(origem) ? feito.Origem : origem,
                Avisos = aviso == null ? feito.Avisos : feito.Avisos.Concat(new[] { aviso }).ToList(),
            };
            // The raw name goes on so the export check judges what was typed, not the trimmed
            // form.
            return Orientar(bruta, nome, modo, dividir, nomesNaLista);
        }

        /// <summary>
        /// Caminho 1: chega uma <see cref="Valeta"/> já montada (o eixo); recebe o nome e passa
        /// pelas MESMAS etapas da polilinha.
        /// </summary>
        public static Previa DoEixo(
            Valeta bruta,
            string nome,
            ModoSentido modo,
            bool dividir,
            IReadOnlyCollection<string> nomesNaLista)
        {
            if (bruta == null) throw new ArgumentNullException(nameof(bruta));
            // Only the name is replaced; the axis ditch's segments, origin and warnings pass
            // through unchanged.
            return Orientar(bruta with { Nome = NomeDaPrevia(nome) }, nome, modo, dividir, nomesNaLista);
        }

        /// <summary>
        /// As etapas iguais para as duas fontes: aplicar o sentido escolhido, nomear as partes
        /// e checar o que a exportação recusaria.
        /// </summary>
        private static Previa Orientar(
            Valeta bruta,
            string nome,
            ModoSentido modo,
            bool dividir,
            IReadOnlyCollection<string> nomesNaLista)
        {
            var usados = nomesNaLista ?? new string[0];
            // Fora do modo Automático não há mudança de sentido a avisar nem a fatiar.
            var mudancas = modo != ModoSentido.Automatico ? new int[0] : Sentido.Mudancas(bruta);
            // Naming runs on the output of Aplicar, using the trimmed base name and the names
            // already in the list.
            var partes = Sentido.Nomear(Sentido.Aplicar(bruta, modo, dividir), bruta.Nome, usados);
            // Os problemas que a exportação recusaria: o nome escolhido e cada uma das partes.
            var problema = Exportacao.ProblemaNoNome(nome, usados)
                ?? partes.Select(Exportacao.ProblemaNaValeta).FirstOrDefault(p => p != null);
            return new Previa
            {
                Partes = partes,
                OndeMuda = mudancas.Count > 0 ? Sentido.DescreverMudancas(bruta, mudancas) : null,
                PartesSeDividir = mudancas.Count + 1,
                Problema = problema,
            };
        }

        /// <summary>O que entra na lista e na chave: trim (se não, "A1 " e "A1" viram duas
        /// valetas) e sem-nome quando não chegou nenhum.</summary>
        private static string NomeDaPrevia(string nome) =>
            string.IsNullOrWhiteSpace(nome) ? SemNome : nome.Trim();
    }
}

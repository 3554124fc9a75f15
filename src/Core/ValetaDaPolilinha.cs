/*
 * Converts a 3D polyline into a ditch in two stages. ProcurarArcos cleans the vertices and scans
 * them for runs of chords lying on one circle, returning candidates whose Inicio and Fim index the
 * cleaned list. Montar cleans the points again, which keeps those indices valid when both receive
 * the same points, cuts every chord into a straight, arc or step piece, merges neighbours that
 * continue each other, and walks the pieces to emit segments, junctions and warnings. Steps carry
 * their height into the next junction, where it becomes a drop or, within TolCotaModulo04, a
 * continuous junction.
 */
namespace ValetasCsv.Core
{
    /// <summary>
    /// Converte uma polilinha 3D do desenho numa valeta: reconhece as curvas desenhadas como
    /// sequências de cordas e monta os trechos e as junções entre eles.
    /// </summary>
    internal static class ValetaDaPolilinha
    {
        /// <summary>Deflexão, em graus, até a qual a junção conta como contínua.</summary>
        public const double TolDeflexaoGraus = 0.5;
        /// <summary>Diferença de rampa abaixo da qual duas peças vizinhas podem ser fundidas.</summary>
        public const double TolRampa = 0.0001;
        /// <summary>
        /// Used both to drop duplicate vertices and to tell a step, a chord with no plan movement,
        /// from a real chord.
        /// </summary>
        public const double TolPlano = 0.001;
        /// <summary>
        /// Every interior vertex of a candidate must turn by an amount within this range of
        /// degrees; a sharper or flatter turn stays a plain vertex.
        /// </summary>
        public const double ArcoDeflexaoMin = 0.05, ArcoDeflexaoMax = 15.0;
        /// <summary>
        /// Three chords means at least four vertices before a run can be tested as an arc.
        /// </summary>
        public const int ArcoCordasMin = 3;
        /// <summary>
        /// Circles wider than this are refused, so nearly straight runs are not read as curves.
        /// </summary>
        public const double ArcoRaioMax = 10000.0;

        /// <summary>
        /// Desnível, em metros, até o qual o Módulo 04 não aceita queda: um degrau assim vai
        /// como junção contínua.
        /// </summary>
        public const decimal TolCotaModulo04 = 0.010m;

        private const double GrauEmRad = Math.PI / 180.0;

        /// <summary>
        /// Retira vértices em cima do anterior (mesma posição em planta e na cota).
        /// </summary>
        public static IReadOnlyList<Ponto3> Limpar(
            IReadOnlyList<Ponto3> pontos)
        {
            // Each point is compared with the last kept point, not the previous input, so a run of
            // coincident points collapses to its first one.
            var limpos = new List<Ponto3>();
            foreach (var p in pontos)
            {
                if (limpos.Count > 0)
                {
                    var ultimo = limpos[limpos.Count - 1];
                    // Plan and Z must both match; a vertical step keeps its two vertices and later
                    // becomes a step piece.
                    if (Geometria.Distancia(ultimo.Plano, p.Plano) < TolPlano
                        && Math.Abs(ultimo.Z - p.Z) < TolPlano) continue;
                }
                limpos.Add(p);
            }
            return limpos;
        }

        /// <summary>
        /// Reconhece as curvas de uma valeta que veio do desenho como polilinha de arestas retas:
        /// uma sequência de vértices que bate em UMA circunferência vira UM arco candidato.
        /// </summary>
        public static IReadOnlyList<ArcoCandidato> ProcurarArcos(
            IReadOnlyList<Ponto3> pontos)
        {
            // All indices below, and those stored in the candidates, refer to this cleaned list.
            var pts = Limpar(pontos);
            var achados = new List<ArcoCandidato>();
            int ultimo = pts.Count - 1;
            // i = primeira aresta do arco candidato (corda pts[i] -> pts[i+1])
            int i = 0;
            // With fewer than four cleaned vertices the loop never runs and no candidate is
            // returned.
            while (i + ArcoCordasMin <= ultimo)
            {
                var arco = Arco(pts, i, i + ArcoCordasMin);
                // The shortest window failed, so the start slides by one vertex.
                if (arco == null) { i++; continue; }
                // Estende o arco enquanto o próximo vértice ainda couber nele.
                int j = i + ArcoCordasMin;
                // Greedy growth: each longer window is refitted from scratch and the first failure
                // ends the arc.
                while (j + 1 <= ultimo)
                {
                    var maior = Arco(pts, i, j + 1);
                    if (maior == null) break;
                    arco = maior;
                    j++;
                }
                achados.Add(arco);
                // Consecutive arcs share a vertex but never a chord; vertices 0 to 7 all on one
                // circle give a single candidate from 0 to 7.
                i = j; // o vértice final do arco é o primeiro vértice do próximo candidato
            }
            return achados;
        }

        /// <summary>Vértices de i a j: null se não formarem um arco (deflexão fora da faixa ou
        /// trocando de lado, raio grande demais, vértice fora do círculo, deflexões que não casam
        /// com as cordas ou volta quase completa).</summary>
        private static ArcoCandidato Arco(IReadOnlyList<Ponto3> p, int i, int j)
        {
            // A zero-length chord is a step and breaks any arc through it.
            for (int k = i; k < j; k++)
                if (Geometria.Distancia(p[k].Plano, p[k + 1].Plano) < TolPlano) return null;
            int lado = 0;
            // Indexed by absolute vertex number; entries below i stay unused.
            var defl = new double[j + 1];
            for (int k = i + 1; k < j; k++)
            {
                double giro = Geometria.Giro(
                    Geometria.Direcao(p[k - 1].Plano, p[k].Plano),
                    Geometria.Direcao(p[k].Plano, p[k + 1].Plano));
                double graus = Math.Abs(giro) / GrauEmRad;
                // A 20° turn at any interior vertex rejects the whole window.
                if (graus < ArcoDeflexaoMin || graus > ArcoDeflexaoMax) return null;
                int sinal = Math.Sign(giro);
                // giro is never zero here after the range check, so the sign always picks a side;
                // a positive sign becomes Esquerda on return.
                if (lado != 0 && sinal != lado) return null; // muda de lado no meio do arco
                lado = sinal;
                defl[k] = Math.Abs(giro);
            }

            // O círculo pelo primeiro, pelo do meio e pelo último vértice.
            if (!Geometria.Circulo(p[i].Plano, p[(i + j) / 2].Plano, p[j].Plano,
                out var centro, out double raio) || raio > ArcoRaioMax) return null;

            // Todos os vértices sobre o círculo: até 5 mm, mais 10 mm por km de raio.
            double tolRaio = 0.005 + 1e-5 * raio;
            // Example: R = 200 gives a tolerance of 0.005 + 0.002 = 0.007, which every vertex's
            // distance to the centre must meet.
            for (int k = i; k <= j; k++)
                if (Math.Abs(Geometria.Distancia(centro, p[k].Plano) - raio) > tolRaio) return null;

            // Sized j and indexed by absolute chord number, like defl.
            var angulos = new double[j];
            for (int k = i; k < j; k++)
                angulos[k] = AnguloDaCorda(Geometria.Distancia(p[k].Plano, p[k + 1].Plano), raio);

            // A deflexão em cada vértice tem de casar com a média dos ângulos das duas cordas
            // vizinhas (folga de 0,05° em radianos mais um quarto do esperado).
            for (int k = i + 1; k < j; k++)
            {
                // On a true arc the turn at a vertex equals half of each neighbouring chord's
                // central angle: chords of 10 on R = 100 subtend about 0.1000 rad each, so the
                // expected turn is 0.1000 rad, about 5.73°.
                double esperado = 0.5 * (angulos[k - 1] + angulos[k]);
                if (Math.Abs(defl[k] - esperado) > 0.05 * GrauEmRad + 0.25 * esperado) return null;
            }

            double total = 0.0;
            for (int k = i; k < j; k++)
                total += angulos[k];
            // The summed chord angles give the central angle in radians; a candidate must stay
            // below 350°.
            if (total / GrauEmRad >= 350.0) return null;

            // Raio is the three-point fit, not an average; AnguloGraus is the central angle in
            // degrees.
            return new ArcoCandidato(
                i,
                j,
                raio,
                total / GrauEmRad,
                lado > 0 ? Lado.Esquerda : Lado.Direita);
        }

        /// <summary>
        /// Min caps the ratio at 1, so a chord slightly longer than the diameter gives π instead of
        /// the NaN Asin would return.
        /// </summary>
        private static double AnguloDaCorda(double corda, double raio) =>
            2.0 * Math.Asin(Math.Min(1.0, corda / (2.0 * raio)));

        /// <summary>
        /// Monta a valeta: separa a polilinha em peças (retas, arcos aceitos e degraus), funde
        /// as vizinhas que seguem juntas e gera trechos, junções e avisos.
        /// </summary>
        public static Valeta Montar(
            string nome,
            IReadOnlyList<Ponto3> pontos,
            IReadOnlyList<ArcoCandidato> arcosAceitos)
        {
            // Null points act as an empty list and end in the exception below.
            var limpos = Limpar(pontos ?? new Ponto3[0]);
            if (limpos.Count < 2)
                throw new InvalidOperationException("A polilinha precisa de pelo menos dois vértices em posições diferentes.");

            // Merging before the walk turns a multi-chord arc into one curve segment and a run of
            // aligned chords into one straight.
            var pecas = Fundir(Pecas(limpos, arcosAceitos ?? new ArcoCandidato[0]));

            var avisos = new List<string>();
            var trechos = new List<Trecho>();
            var juncoes = new List<Juncao>();
            Peca anterior = null;
            // Height summed over consecutive steps since the last segment, positive going down:
            // steps of 0.3 and 0.2 downward give 0.5.
            double altura = 0.0;
            bool temDegrau = false;
            foreach (var peca in pecas)
            {
                if (peca.Degrau)
                {
                    altura += peca.A.Z - peca.B.Z;
                    temDegrau = true;
                    continue;
                }
                if (anterior == null)
                {
                    // Steps before the first segment have no junction to go into, so they are only
                    // reported.
                    if (temDegrau) avisos.Add("Degrau de "
                        + StationUtil.FormatNumber(Math.Abs(altura), 3)
                        + " m no início da polilinha ignorado (a valeta começa depois dele).");
                }
                else
                {
                    // The junction is added before the segment it leads into, so there is always
                    // one junction fewer than segments.
                    juncoes.Add(JuncaoEntre(anterior, peca, temDegrau, avisos));
                }
                trechos.Add(TrechoDe(peca));
                anterior = peca;
                // Reset after each segment so a step only affects the junction right after it.
                altura = 0.0;
                temDegrau = false;
            }
            // Reached when every piece is a step.
            if (trechos.Count == 0)
                throw new InvalidOperationException("A polilinha não tem nenhum trecho com comprimento em planta.");
            // Steps after the last segment have no following junction and are only reported.
            if (temDegrau) avisos.Add("Degrau de "
                + StationUtil.FormatNumber(Math.Abs(altura), 3)
                + " m no fim da polilinha ignorado (é a saída da valeta).");

            // Stations start at zero and the origin label is fixed; DaPolilinha may replace it.
            return new Valeta
            {
                Nome = nome,
                Origem = "Polilinha 3D",
                Trechos = trechos,
                Juncoes = juncoes,
                EstacaInicial = 0.0,
                Avisos = avisos,
            };
        }

        /// <summary>
        /// Uma peça por corda: degrau quando não anda em planta, arco quando a corda pertence a
        /// um arco aceito, reta nos demais casos.
        /// </summary>
        private static List<Peca> Pecas(IReadOnlyList<Ponto3> p, IReadOnlyList<ArcoCandidato> arcos)
        {
            var pecas = new List<Peca>();
            // Piece i is chord i of the cleaned list, the numbering IndiceDoArco checks against
            // Inicio and Fim.
            for (int i = 0; i < p.Count - 1; i++)
            {
                var de = p[i];
                var ate = p[i + 1];
                double comp = Geometria.Distancia(de.Plano, ate.Plano);
                // After Limpar, a chord this short in plan must differ in Z, so it is a vertical
                // step.
                if (comp < TolPlano)
                {
                    pecas.Add(new Peca { A = de, B = ate, Degrau = true });
                    continue;
                }
                double rumo = Geometria.Direcao(de.Plano, ate.Plano);
                int a = IndiceDoArco(arcos, i);
                if (a < 0)
                {
                    pecas.Add(new Peca { A = de, B = ate, Comprimento = comp, DirIni = rumo, DirFim = rumo });
                    continue;
                }
                var arco = arcos[a];
                // Each chord uses its own length for its angle, not an averaged value for the arc.
                double angulo = AnguloDaCorda(comp, arco.Raio);
                // O rumo da corda fica a meio caminho entre o rumo de entrada e o de saída do arco.
                double sinal = arco.Lado == Lado.Esquerda ? 1.0 : -1.0;
                // Length is the arc R·θ, not the chord, and the tangents sit half the angle either
                // side: Esquerda, rumo 0 and angle 0.1 give DirIni −0.05 and DirFim 0.05.
                pecas.Add(new Peca
                {
                    A = de,
                    B = ate,
                    Comprimento = arco.Raio * angulo,
                    DirIni = rumo - sinal * angulo / 2.0, DirFim = rumo + sinal * angulo / 2.0,
                    Arco = a, Raio = arco.Raio, Angulo = angulo,
                    LadoArco = arco.Lado,
                });
            }
            return pecas;
        }

        /// <summary>Em que arco a corda está, ou -1.</summary>
        private static int IndiceDoArco(IReadOnlyList<ArcoCandidato> arcos, int corda)
        {
            // Inicio ≤ corda < Fim, so the shared end vertex of two arcs puts each chord in one
            // arc only; the first match wins.
            for (int i = 0; i < arcos.Count; i++)
                if (corda >= arcos[i].Inicio && corda < arcos[i].Fim) return i;
            return -1;
        }

        /// <summary>
        /// Junta as peças vizinhas que podem virar uma só (mesmo arco ou retas alinhadas, com a
        /// mesma rampa).
        /// </summary>
        private static List<Peca> Fundir(List<Peca> pecas)
        {
            var fundidas = new List<Peca>();
            foreach (var peca in pecas)
            {
                // The merged last piece is the one compared, so its slope and start direction
                // cover the whole run so far.
                var ultima = fundidas.Count > 0 ? fundidas[fundidas.Count - 1] : null;
                if (ultima != null && PodeFundir(ultima, peca))
                {
                    // For straights Angulo stays 0 and Arco stays −1; Degrau keeps its default
                    // false, since steps never reach this point.
                    fundidas[fundidas.Count - 1] = new Peca
                    {
                        A = ultima.A,
                        B = peca.B,
                        Comprimento = ultima.Comprimento + peca.Comprimento,
                        DirIni = ultima.DirIni,
                        DirFim = peca.DirFim,
                        Arco = ultima.Arco,
                        Raio = ultima.Raio,
                        Angulo = ultima.Angulo + peca.Angulo,
                        LadoArco = ultima.LadoArco,
                    };
                }
                else
                {
                    fundidas.Add(peca);
                }
            }
            return fundidas;
        }

        private static bool PodeFundir(Peca u, Peca v)
        {
            // Steps never merge, and differing arc indices keep two adjacent arcs apart and a
            // straight off an arc.
            if (u.Degrau || v.Degrau || u.Arco != v.Arco) return false;
            // Example: 0.01 rise over 10 is 0.001 against 0.0015 next, a difference of 0.0005, so
            // the pieces stay separate.
            if (Math.Abs(u.Rampa - v.Rampa) > TolRampa) return false;
            // Chords of the same arc with the same slope merge without a direction check.
            if (u.Arco >= 0) return true;
            // The second test measures against the start of the whole merged run, so many small
            // turns cannot add up into one straight that bends more than 0.5°.
            return Math.Abs(Geometria.Giro(u.DirFim, v.DirIni)) / GrauEmRad <= TolDeflexaoGraus
                && Math.Abs(Geometria.Giro(u.DirIni, v.DirFim)) / GrauEmRad <= TolDeflexaoGraus;
        }

        /// <summary>
        /// O aviso dos arcos reconhecidos que não foram convertidos em curva; null quando não há.
        /// </summary>
        public static string AvisoDeArcosRecusados(IReadOnlyList<ArcoCandidato> recusados)
        {
            if (recusados == null || recusados.Count == 0) return null;
            // Each refused arc is listed with radius and angle to one decimal and its side.
            var arcos = string.Join("; ", recusados.Select(a =>
                "R = " + StationUtil.FormatNumber(a.Raio, 1) + " m e "
                + StationUtil.FormatNumber(a.AnguloGraus, 1) + "° à "
                + (a.Lado == Lado.Esquerda ? "esquerda" : "direita")));
            return recusados.Count + " arco(s) de vértices foram como vértice seco, sem converter em"
                + " curva (" + arcos + "). No Módulo 04, deflexão de até "
                + "2° conta como contínua: a curva só entra no cálculo se for convertida.";
        }

        private static Juncao JuncaoEntre(Peca anterior, Peca proxima, bool temDegrau, List<string> avisos)
        {
            // For arcs these are tangent directions, so a smooth arc-to-straight join gives almost
            // no turn.
            double giro = Geometria.Giro(anterior.DirFim, proxima.DirIni);
            double graus = Math.Abs(giro) / GrauEmRad;
            if (temDegrau)
            {
                // Positive when the next segment starts lower; unrounded, unlike the test below.
                double altura = anterior.B.Z - proxima.A.Z;
                // Cotas are rounded to three decimals before comparing: 10.000 against 9.980 gives
                // 0.020 and a drop, 10.000 against 9.995 gives 0.005 and no drop.
                if (Math.Abs(StationUtil.Arredondar(anterior.B.Z, 3) - StationUtil.Arredondar(proxima.A.Z, 3)) > TolCotaModulo04)
                {
                    // Queda acima da tolerância: a junção vira queda, e a deflexão nela se perde.
                    if (graus > TolDeflexaoGraus)
                        avisos.Add("Deflexão de " + StationUtil.FormatNumber(graus, 1) + "° no degrau de "
                            + StationUtil.FormatNumber(Math.Abs(altura), 3) + " m: o Módulo 04 recebe só a queda nessa junção.");
                    // A drop junction carries only the height; any deflection there is lost, hence
                    // the warning above.
                    return new Juncao { Tipo = TipoJuncao.Queda, Desnivel = altura };
                }
                // Within tolerance, only a warning is added and control falls through, so the
                // junction may still become a vertex.
                avisos.Add("Degrau de " + StationUtil.FormatNumber(Math.Abs(altura), 4)
                    + " m, dentro da tolerância de cota do Módulo 04 (0,010 m)"
                    + ": vai como junção contínua, sem queda (o Módulo 04 recusa queda que não passa da tolerância).");
            }
            if (graus <= TolDeflexaoGraus) return Juncao.Continua;
            // Turns above 0.5° become vertex junctions with the absolute deflection in degrees.
            return new Juncao { Tipo = TipoJuncao.Vertice, Deflexao = graus, Lado = Geometria.LadoDoGiro(giro) };
        }

        private static Trecho TrechoDe(Peca peca)
        {
            // Arco −1 marks a straight; steps never get here because Montar skips them.
            if (peca.Arco < 0)
                return new Trecho
                {
                    Tipo = TipoTrecho.Reta,
                    Comprimento = peca.Comprimento,
                    CotaMontante = peca.A.Z,
                    CotaJusante = peca.B.Z,
                };
            // The stored angle is in radians and is converted to degrees for the segment.
            return new Trecho
            {
                Tipo = TipoTrecho.Curva,
                Comprimento = peca.Comprimento,
                CotaMontante = peca.A.Z,
                CotaJusante = peca.B.Z,
                Raio = peca.Raio,
                AnguloCentral = peca.Angulo / GrauEmRad,
                LadoCurva = peca.LadoArco,
            };
        }

        /// <summary>
        /// Mutable working piece used only while building; straights and steps keep Arco at −1.
        /// </summary>
        private sealed class Peca
        {
            public Ponto3 A, B;
            public bool Degrau;
            public double Comprimento;
            /// <summary>Rumo no começo da peça (e onde ela acaba).</summary>
            public double DirIni, DirFim;
            /// <summary>
            /// Only read for non-step pieces: PodeFundir returns before this for steps, whose
            /// Comprimento is 0.
            /// </summary>
            public double Rampa => (B.Z - A.Z) / Comprimento;
            public int Arco = -1;
            public double Raio;
            /// <summary>
            /// Central angle in radians, summed when arc chords merge.
            /// </summary>
            public double Angulo;
            public Lado LadoArco;
        }
    }
}

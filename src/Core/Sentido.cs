/*
 * Turns one valeta into the list of valetas written to the CSVs. Aplicar picks the orientation
 * mode. In flow mode, Mudancas finds the junctions where the sign of the fall flips, Dividir cuts
 * there, and OrientarParte or OrientarPelasPontas decide whether to reverse through Inverter.
 * Finalizar runs last on every result, and Nomear then gives the parts their names. Every sign
 * comes from Sinal, so a fall within TolPlano counts as flat in all these steps, and junction j
 * always lies between trecho j and trecho j+1, which lets the indices from Mudancas feed straight
 * into Dividir and DescreverMudancas.
 */
namespace ValetasCsv.Core;

/// <summary>Como orientar a valeta: pelo escoamento, na ordem do desenho ou invertida.</summary>
internal enum ModoSentido { Automatico, ComoDesenhado, Invertido }

/// <summary>
/// Última etapa antes de escrever: orienta as valetas no sentido do escoamento
/// e, opcionalmente, divide em partes separadas onde o escoamento muda de sentido.
/// </summary>
internal static class Sentido
{
    /// <summary>
    /// Tolerância de plano entre cotas (metros). Abaixo disto a diferença de
    /// cotas conta como zero.
    /// </summary>
    public const double TolPlano = 0.0005;

    /// <summary>
    /// A positive fall means the element descends in the order it is written. Example: 0.0004 gives
    /// 0, 0.0006 gives 1 and -0.0006 gives -1.
    /// </summary>
    private static int Sinal(double queda)
    {
        if (queda > TolPlano) return 1;
        if (queda < -TolPlano) return -1;
        return 0;
    }

    /// <summary>
    /// A mesma valeta percorrida do ponto onde está para o outro: os trechos na
    /// ordem inversa, com início e fim trocados, o lado trocado de esquerda para
    /// direita e as estacas do eixo invertidas. O que muda é só o sentido em que
    /// o traçado é lido — o traçado é o mesmo, a declividade oposta.
    /// </summary>
    public static Valeta Inverter(Valeta v)
    {
        // Reversing the list and swapping each trecho's ends together keep the chain connected:
        // the old last trecho comes first, and its old jusante is now its montante. Fields not
        // listed, such as the length, carry over through the with expression.
        var trechos = v.Trechos.Reverse().Select(t => t with
        {
            CotaMontante = t.CotaJusante,
            CotaJusante = t.CotaMontante,
            LadoCurva = Geometria.Oposto(t.LadoCurva),
            EixoMontante = t.EixoJusante,  // o eixo corre contra o escoamento: as duas pontas trocam de lugar
            EixoJusante = t.EixoMontante,
        }).ToList();

        // Junctions are reversed in step, so junction j still lies between trecho j and j+1. A
        // drop read the other way climbs, which is why Desnivel is negated.
        var juncoes = v.Juncoes.Reverse().Select(j => j with
        {
            Lado = Geometria.Oposto(j.Lado),
            Desnivel = -j.Desnivel,
        }).ToList();
        return v with { Trechos = trechos, Juncoes = juncoes };
    }

    /// <summary>
    /// Onde o sentido do escoamento (sinal do declive dos trechos e das quedas)
    /// muda. Trechos planos não contam como mudança. A mudança registra-se na
    /// junção entre o último trecho de um sentido e o primeiro do outro.
    /// </summary>
    public static IReadOnlyList<int> Mudancas(Valeta v)
    {
        var mudancas = new List<int>();
        int sinalAtual = 0;             // direção do escoamento vigente
        // Trecho 0 is processed with junction -1, so it only sets the starting sign and never
        // records a change. Example with no drops and trecho signs +, 0, -: trecho 0 sets +1,
        // trecho 1 keeps it, and trecho 2 records junction 1.
        for (int i = 0; i < v.Trechos.Count; i++)
        {
            // A junção deste trecho ao anterior e o próprio trecho, nessa ordem:
            // a mudança cai na junção certa.
            if (i > 0 && v.Juncoes[i - 1].Tipo == TipoJuncao.Queda)
                sinalAtual = Registrar(Sinal(v.Juncoes[i - 1].Desnivel), sinalAtual, i - 1, mudancas);

            var t = v.Trechos[i];
            // A trecho that reverses the flow records the junction just before it, i - 1, even
            // when flat trechos lie between it and the last sloped one.
            sinalAtual = Registrar(Sinal(t.CotaMontante - t.CotaJusante), sinalAtual, i - 1, mudancas);
        }
        return mudancas;
    }

    // Registra a junção quando o sinal muda em relação ao vigente; sinais planos
    // não alteram o sentido vigente e a mesma junção não se registra duas vezes.
    private static int Registrar(int sinal, int atual, int juncao, List<int> mudancas)
    {
        if (sinal == 0) return atual;
        // Suppose a drop at junction i-1 already recorded a change and the next trecho flips back.
        // That second flip finds the same junction at the end of the list and is not added again,
        // although the current sign still follows it.
        if (atual != 0 && sinal != atual && juncao >= 0
            && (mudancas.Count == 0 || mudancas[^1] != juncao))
            mudancas.Add(juncao);
        return sinal;
    }

    /// <summary>
    /// Divide nos trechos [0..k] e (k..fim]: a mudança de sentido cai na junção,
    /// que não pertence a nenhuma das duas (uma queda nessa junção vira aviso na
    /// parte anterior ao corte).
    /// </summary>
    public static IReadOnlyList<Valeta> Dividir(Valeta v, IReadOnlyList<int> mudancas)
    {
        var partes = new List<Valeta>();
        int inicio = 0;
        // Cuts are applied in ascending order without repeats, and each part ends at trecho k
        // itself. Example: five trechos and changes [1, 3] give trechos 0–1, 2–3 and 4.
        foreach (int k in mudancas.Distinct().OrderBy(x => x))
        {
            partes.Add(Parte(v, inicio, k, k));
            inicio = k + 1;
        }
        // The last part has no cut after it, so -1 tells Parte not to look for a drop at a cut.
        partes.Add(Parte(v, inicio, v.Trechos.Count - 1, -1));
        return partes;
    }

    private static Valeta Parte(Valeta v, int primeiro, int ultimo, int juncaoDoCorte)
    {
        // Each part starts from a copy of the whole valeta's warnings, so those warnings appear in
        // every part.
        var avisos = new List<string>(v.Avisos);
        if (juncaoDoCorte >= 0 && v.Juncoes[juncaoDoCorte].Tipo == TipoJuncao.Queda)
            avisos.Add($"Queda de {StationUtil.FormatNumber(Math.Abs(v.Juncoes[juncaoDoCorte].Desnivel), 3)} m no ponto onde o escoamento muda de sentido: fica fora das duas valetas.");
        // Example: primeiro 2 and ultimo 3 keep trechos 2 and 3 and only junction 2, which drops
        // junctions 1 and 3 that border the cuts.
        return v with
        {
            Trechos = v.Trechos.Skip(primeiro).Take(ultimo - primeiro + 1).ToList(),
            Juncoes = v.Juncoes.Skip(primeiro).Take(ultimo - primeiro).ToList(),   // junções [primeiro..ultimo-1]
            Avisos = avisos,
        };
    }

    /// <summary>
    /// Para uma valeta (ou uma de suas partes): o primeiro elemento não plano
    /// decide o sentido. Se ele desce, a valeta já está no sentido do escoamento;
    /// se sobe, inverte-se. Uma valeta toda plana fica na ordem do desenho, com aviso.
    /// </summary>
    public static Valeta OrientarParte(Valeta v)
    {
        // Sinal dominante: decidido pelo *primeiro* elemento que não é plano —
        // a queda que o separa do trecho anterior, se houver, ou o próprio trecho.
        int sinalDominante = 0;
        // The loop stops at the first nonzero sign. Within one step, the drop before trecho i is
        // checked before the trecho itself, matching the reading order.
        for (int i = 0; i < v.Trechos.Count && sinalDominante == 0; i++)
        {
            if (i > 0 && v.Juncoes[i - 1].Tipo == TipoJuncao.Queda)
                sinalDominante = Sinal(v.Juncoes[i - 1].Desnivel);
            if (sinalDominante == 0) sinalDominante = Sinal(v.Trechos[i].CotaMontante - v.Trechos[i].CotaJusante);
        }

        if (sinalDominante == 0)   // valeta toda plana: fica na ordem do desenho
            return v with { Avisos = [..v.Avisos, "Valeta sem declividade (todos os trechos planos): ficou na ordem do desenho."] };
        // A positive sign means the first sloped element already descends in drawing order. Only
        // that element counts: later rising elements stay rising and are counted by Finalizar.
        return sinalDominante > 0 ? v : Inverter(v);
    }

    /// <summary>Orientação pelas cotas das pontas: se o fim está mais alto que o início, inverte-se.</summary>
    public static Valeta OrientarPelasPontas(Valeta v)
    {
        // Only the two end elevations matter, with the same TolPlano margin, and intermediate
        // rises are ignored. Example: start 100.000 and end 100.0004 keep the drawing order, while
        // end 100.001 reverses it.
        double monta = v.Trechos[0].CotaMontante, jusa = v.Trechos[^1].CotaJusante;
        return jusa > monta + TolPlano ? Inverter(v) : v;
    }

    /// <summary>Trechos e quedas que subem no sentido em que estão escritos.</summary>
    public static int ElementosEmAclive(Valeta v)
        => v.Trechos.Count(t => Sinal(t.CotaMontante - t.CotaJusante) < 0)
         + v.Juncoes.Count(j => j.Tipo == TipoJuncao.Queda && Sinal(j.Desnivel) < 0);

    /// <summary>
    /// O que o usuário escolheu para a orientação antes do salvamento dos CSVs:
    /// na ordem do desenho, com os trechos invertidos ou pelo escoamento (a
    /// valeta inteira pelas pontas ou dividida onde o sentido muda).
    /// </summary>
    public static IReadOnlyList<Valeta> Aplicar(Valeta v, ModoSentido modo, bool dividirSeMudar)
    {
        // The fixed modes skip all slope analysis and keep whatever direction results, rising
        // elements included.
        if (modo == ModoSentido.ComoDesenhado) return [Finalizar(v)];
        if (modo == ModoSentido.Invertido) return [Finalizar(Inverter(v))];

        var mudancas = Mudancas(v);
        // With no change of sign, every sloped element points the same way, so the first one
        // decides for the whole valeta.
        if (mudancas.Count == 0) return [Finalizar(OrientarParte(v))];
        // Without splitting, a valeta that changes direction stays in one piece and is oriented
        // only by its end elevations.
        if (!dividirSeMudar) return [Finalizar(OrientarPelasPontas(v))];

        var partes = Dividir(v, mudancas);
        // Each part gets its own origin label, such as "(parte 2 de 3)", and is oriented on its
        // own. Parts of one valeta may therefore be read in opposite drawing directions.
        return partes.Select((p, k) => Finalizar(OrientarParte(p with { Origem = $"{v.Origem} (parte {k + 1} de {partes.Count})" }))).ToList();
    }

    /// <summary>Dá o nome final: a da valeta, ou nomes seguidos para as partes que viraram arquivo próprio.</summary>
    public static IReadOnlyList<Valeta> Nomear(IReadOnlyList<Valeta> partes, string nome, IEnumerable<string> existentes)
    {
        // The base name joins the used list so no later part can take it, and each new name is
        // added as soon as it is chosen.
        var usados = new List<string>(existentes) { nome };
        var resultado = new List<Valeta>();
        string atual = nome;
        for (int i = 0; i < partes.Count; i++)
        {
            // Each name is derived from the previous part's name. Example: base "Valeta 01", three
            // parts and an existing "Valeta 02" give "Valeta 01", "Valeta 03" and "Valeta 04".
            if (i > 0) { atual = StationUtil.NextUniqueName(atual, usados); usados.Add(atual); }
            resultado.Add(partes[i] with { Nome = atual });
        }
        return resultado;
    }

    /// <summary>Onde o escoamento muda de sentido: ponto alto ou baixo, na estaca do eixo ou na distância ao longo da valeta sem estaca.</summary>
    public static string DescreverMudancas(Valeta v, IReadOnlyList<int> mudancas)
    {
        var textos = new List<string>();
        // The running length starts from EstacaInicial. After trecho i is added, it stands at
        // junction i, the point a recorded change refers to.
        double comprimento = v.EstacaInicial;
        int sinal = 0;                       // direção do escoamento vigente
        for (int i = 0; i < v.Trechos.Count; i++)
        {
            // Como em Sentido.Mudancas: a junção e o trecho, nessa ordem, para dar o
            // sinal do trecho cuja mudança registrada é `i`.
            if (i > 0 && v.Juncoes[i - 1].Tipo == TipoJuncao.Queda && Sinal(v.Juncoes[i - 1].Desnivel) != 0)
                sinal = Sinal(v.Juncoes[i - 1].Desnivel);
            var t = v.Trechos[i];
            if (Sinal(t.CotaMontante - t.CotaJusante) != 0) sinal = Sinal(t.CotaMontante - t.CotaJusante);
            comprimento += t.Comprimento;
            if (!mudancas.Contains(i)) continue;
            // Junction i ends the trecho whose sign is current. If the flow so far rises in
            // reading order, the junction is a high point; otherwise it is a low point.
            bool baixo = sinal < 0;
            // The axis station at the trecho's jusante is preferred; without it, the position is
            // the running length.
            string onde = t.EixoJusante is { } e ? $"na estaca {StationUtil.FormatStation(e)}" : $"a {StationUtil.FormatNumber(comprimento, 2)} m do início";
            textos.Add($"{(baixo ? "ponto alto" : "ponto baixo")} {onde} (cota {StationUtil.FormatNumber(t.CotaJusante, 3)})");
        }
        return string.Join("; ", textos);
    }

    /// <summary>
    /// Acabamento único do que vai para os CSVs, o CSP e os avisos: estaca
    /// inicial e diagnósticos que só fazem sentido depois da orientação.
    /// </summary>
    public static Valeta Finalizar(Valeta v)
    {
        var avisos = new List<string>(v.Avisos);

        // This runs after orientation, so any element still rising here climbs against the final
        // direction of the valeta.
        int emAclive = ElementosEmAclive(v);
        if (emAclive > 0)
            avisos.Add(
                $"{emAclive} trecho(s) sobem no sentido do escoamento: no Módulo 04 ficam com declividade adversa (HYD-019) e uma queda que sobe não passa na continuidade das cotas.");

        // Se as estacas do eixo crescem no sentido do primeiro trecho, a estaca
        // inicial é a estaca do eixo na montante; caso contrário, começa em 0.
        var primeiro = v.Trechos[0];
        // This reads Trechos[0], so the valeta must have at least one trecho. Example:
        // EixoMontante 1250.4 and EixoJusante 1262.0 give EstacaInicial 1250.4; swapped, the
        // result is 0 and the warning below is added. A missing EixoJusante also counts as not
        // ascending.
        bool eixoAscendente = primeiro.EixoMontante is { } m && primeiro.EixoJusante is { } j && j > m;
        double estacaOrigem = eixoAscendente ? Math.Round(primeiro.EixoMontante!.Value, 3, MidpointRounding.AwayFromZero) : 0.0;
        if (primeiro.EixoMontante is not null && !eixoAscendente)
            avisos.Add("A valeta corre contra as estacas do eixo: no Módulo 04 a estaca dela começa em 0; as estacas do eixo vão nas colunas eixo_estaca_ini_m e eixo_estaca_fim_m.");

        // EstacaInicial is always overwritten here, so any earlier value is discarded.
        return v with { Avisos = avisos, EstacaInicial = estacaOrigem };
    }
}

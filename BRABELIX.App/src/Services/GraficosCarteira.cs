namespace BRABELIX.App.Services;

/// <summary>
/// Os dois gráficos da central de investimentos e os textos em prosa que os leitores de tela
/// leem no lugar deles: nada é mudo e nada é só uma cor, e o que está nos traços é a mesma
/// conta que está na tela, com o mesmo arredondamento.
/// </summary>
/// <remarks>
/// <para>
/// <b>O que os números são.</b> A rosca é o investimento por ativo (ou por classe) como um
/// pedaço do todo; as barras comparam quanto cada ativo rendeu, ou perdeu — e o texto que as
/// lê diz o sinal: “perda”, não um número nu.
/// </para>
/// <para>
/// <b>O que não entra, e diz.</b> Ativo sem cotação na rosca fica fora dela — uma cota por
/// valor de compra não é o que ele vale hoje. O texto conta quantos ficaram fora. Nas barras,
/// a conta é o resultado, e esse só existe com cotação.
/// </para>
/// </remarks>
public static class GraficosCarteira
{
    // Cores: ganho e perda em tons de feedback; os pedaços da rosca na paleta categórica.
    public const string CorDoGanho = "#16A34A";
    public const string CorDaPerda = "#C0392B";
    public const string CorDoTextoDoGanho = "#0F6E56";
    public const string CorDoTextoDaPerda = "#C0392B";
    public const string CorDoRotulo = "#334155";
    public static readonly IReadOnlyList<string> PaletaDosAtivos =
        new[] { "#3070C0", "#0D9488", "#16A34A", "#D97706", "#7A3B96", "#4F46E5", "#475569" };

    public const int MaximoDeFatias = 8;
    public const int MaximoDeBarras = 8;

    // Dimensões do canvas: as do card da central.
    public const double TamanhoDaRosca = 170, AlturaDasBarras = 180, LarguraDasBarras = 420;
    public const double TamanhoDaRoscaDasClasses = 170;

    /// <summary>
    /// LarguraPorLetra is an estimated width per character, used only to reserve room for the value
    /// labels.
    /// </summary>
    private const double LarguraDoRotulo = 74, AlturaDaBarra = 14, LarguraPorLetra = 6.2;

    // ------------------------------------------------------------------ as contas

    /// <summary>O resultado com o sinal por extenso. 0 não ganha sinal — como no texto das telas.</summary>
    public static string ComSinal(decimal v)
    {
        // Negative values format their absolute value behind Menos, a typographic minus followed
        // by a space, instead of the culture's hyphen. Zero is written with no sign.
        if (v > 0) return "+ " + v.ToString("N2", Br);
        if (v < 0) return Menos + " " + (-v).ToString("N2", Br);
        return 0m.ToString("N2", Br);
    }

    /// <summary>Nulo é a falta do dado: um traço, não um zero.</summary>
    public static string ComSinal(decimal? v) => v.HasValue ? ComSinal(v.Value) : Traco;

    /// <summary>
    /// O resultado em reais com o sinal: o prefixo "R$" entre o sinal e o número.
    /// </summary>
    public static string ComSinalEmReais(decimal v)
        => v > 0 ? "+ R$ " + v.ToString("N2", Br)
           : v < 0 ? Menos + " R$ " + (-v).ToString("N2", Br)
           : "R$ " + 0m.ToString("N2", Br);

    /// <summary>Nulo é a falta do dado: um traço, não um zero.</summary>
    public static string ComSinalEmReais(decimal? v) => v.HasValue ? ComSinalEmReais(v.Value) : Traco;

    /// <summary>
    /// O resultado sobre o que foi aplicado, em percentual. Sem o custo não há o chão dessa
    /// conta, então é <c>null</c>.
    /// </summary>
    public static decimal? SobreOCusto(decimal? resultado, decimal? custo)
        => resultado.HasValue && custo is > 0m ? resultado.Value / custo.Value * 100 : null;

    /// <summary>
    /// O percentual com o sinal por extenso, arredondado em <paramref name="casas"/> casas.
    /// Nulo vira um traço.
    /// </summary>
    public static string PercentualComSinal(decimal? pct, int casas = 1)
    {
        if (pct is not { } p) return Traco;
        var s = Math.Round(Math.Abs(p), casas, MidpointRounding.AwayFromZero).ToString("N" + casas, Br) + "%";
        return p > 0 ? "+ " + s : p < 0 ? Menos + " " + s : s;
    }

    // ------------------------------------------------------------------ fatias e barras

    /// <summary>
    /// Os pedaços da rosca: os ativos pelo valor de mercado, em ordem decrescente — os sem
    /// cotação ficam fora. Acima de 8, o oitavo em diante é "outros (N ativos)": a rosca
    /// é legível em 8 pedaços, e a lista completa está na tabela do card.
    /// </summary>
    public static IReadOnlyList<FatiaDaCarteira> FatiasPorAtivo(IEnumerable<AtivoNoGrafico> ativos)
    {
        // The tie on value is broken by ordinal name, so slices, colors and percentages come out
        // in the same order on every run.
        var com = ativos.Where(a => a.Mercado is > 0)
                        .OrderByDescending(a => a.Mercado!.Value)
                        .ThenBy(a => a.Ativo, StringComparer.Ordinal)
                        .ToList();
        // With no priced asset, the result is an empty list, and the drawing and the text both
        // come out empty.
        if (com.Count == 0) return Array.Empty<FatiaDaCarteira>();

        // The chart keeps 8 slices: the 7 largest plus one that sums the rest. With 10 priced
        // assets, this gives 7 slices and "outros (3 ativos)".
        var pares = com.Count > MaximoDeFatias
            ? com.Take(MaximoDeFatias - 1).Select(a => (a.Ativo, a.Mercado!.Value))
                 .Append(($"outros ({com.Count - (MaximoDeFatias - 1)} ativos)",
                          com.Skip(MaximoDeFatias - 1).Sum(a => a.Mercado!.Value))).ToList()
            : com.Select(a => (a.Ativo, a.Mercado!.Value)).ToList();

        var pcts = Percentuais(pares.Select(p => p.Item2).ToList());
        return pares.Select((p, i) => new FatiaDaCarteira(p.Item1, p.Item2,
                                                          CorDaFatia(i, pares.Count), pcts[i])).ToList();
    }

    /// <summary>
    /// A soma do que já está aplicado nas classes e a quantidade de itens deixados de fora
    /// por não ter valor — em uma passagem só.
    /// </summary>
    public static (decimal Total, int SemValor) TotaisDasClasses(
        IEnumerable<BRABELIX.Data.Services.InvestimentoPorClasse> classes)
    {
        decimal total = 0m;
        int semValor = 0;
        foreach (var c in classes)
        {
            total += c.Valor;
            semValor += c.SemValor;
        }

        return (total, semValor);
    }

    /// <summary>
    /// Os pedaços das classes, pelo dinheiro empregado em cada uma. As que não têm valor
    /// positivo ficam fora, como nos ativos.
    /// </summary>
    public static IReadOnlyList<FatiaDaCarteira> FatiasPorClasse(
        IEnumerable<(string Rotulo, decimal Valor)> classes)
    {
        // Classes keep their input order here. Only non-positive values are removed, and the
        // colors follow that order.
        var com = classes.Where(c => c.Valor > 0).ToList();
        if (com.Count == 0) return Array.Empty<FatiaDaCarteira>();

        var pcts = Percentuais(com.Select(c => c.Valor).ToList());
        return com.Select((c, i) => new FatiaDaCarteira(c.Rotulo, c.Valor, CorDaFatia(i, com.Count), pcts[i])).ToList();
    }

    /// <summary>
    /// O texto da rosca por classe: a mesma conta que está nela, com o mesmo arredondamento,
    /// e a observação de quantos itens ficaram de fora por falta do dado.
    /// </summary>
    public static string DescreverClasses(IReadOnlyList<FatiaDaCarteira> fatias, int semValor)
    {
        if (fatias.Count == 0) return "";

        var sb = new System.Text.StringBuilder("Os seus investimentos por classe, em reais, somando " +
                                               Graficos.Moeda(TotalDaRosca(fatias)) + ": ");
        sb.Append(string.Join("; ", fatias.Select(f => f.Rotulo + " " + Pct(f.Percentual) + " (" + Graficos.Moeda(f.Valor) + ")"))).Append('.');
        if (semValor > 0)
            sb.Append(" ").Append(Plural.De(semValor, "item sem cotação ou sem valor fica",
                                            "itens sem cotação ou sem valor ficam")).Append(" fora da soma.");
        return sb.ToString();
    }

    /// <summary>A paleta em vigor na fatia <paramref name="i"/> de <paramref name="total"/>.</summary>
    public static string CorDaFatia(int i, int total)
    {
        int n = PaletaDosAtivos.Count;
        // When the last slice would take palette index 0, it would sit next to the first slice
        // around the ring in the same color, so it takes index 1 instead. With 7 colors and 8
        // slices, the eighth slice (i = 7) gets the second color.
        return i > 0 && i == total - 1 && i % n == 0 ? PaletaDosAtivos[1 % n] : PaletaDosAtivos[i % n];
    }

    /// <summary>
    /// Os percentuais, com uma casa decimal, que somam 100 (maior resíduo).
    /// Valores não positivos (sem cotação) ficam em 0 e não disputam o resíduo.
    /// </summary>
    public static IReadOnlyList<decimal> Percentuais(IReadOnlyList<decimal> valores)
    {
        decimal total = valores.Where(v => v > 0).Sum();
        // When nothing is positive, every entry is 0 and the list keeps the input's length, so
        // indexes still line up with the values.
        if (total <= 0) return valores.Select(_ => 0m).ToList();

        // The shares are computed in tenths of a percent (out of 1000), so whole units here become
        // one decimal place after dividing by 10 and the total can land exactly on 100.0.
        var brutos = valores.Select(v => v > 0 ? v / total * 1000m : 0m).ToList();
        var pisos = brutos.Select(b => Math.Floor(b)).ToList();
        // Flooring loses less than one unit per positive value, so the remainder is never negative
        // and never more than the count of positive values. Those units go to the largest
        // fractional parts. With three equal values, each is 333.33, the floors sum to 999, and
        // the one leftover unit goes to the first: 33.4, 33.3, 33.3.
        int resto = (int)(1000 - pisos.Sum());
        // Ties go to the lower index, so the same input always gets the extra tenth in the same
        // place. Non-positive values are left out and stay at 0.
        foreach (int i in Enumerable.Range(0, valores.Count).Where(i => valores[i] > 0)
                                   .OrderByDescending(i => brutos[i] - pisos[i]).ThenBy(i => i).Take(resto))
            pisos[i] += 1m;
        return pisos.Select(p => p / 10m).ToList();
    }

    /// <summary>A soma das fatias — o número do centro da rosca.</summary>
    public static decimal TotalDaRosca(IReadOnlyList<FatiaDaCarteira> fatias) => fatias.Sum(f => f.Valor);

    // ------------------------------------------------------------------ o desenho

    /// <summary>
    /// A rosca e seus traços, com a legenda de cada traço trocada pela que traz o valor e o
    /// percentual.
    /// </summary>
    public static DesenhoDoGrafico Rosca(IReadOnlyList<FatiaDaCarteira> fatias,
                                         double tamanho = TamanhoDaRosca)
    {
        // An empty chart still reports its size, so the card keeps its layout.
        if (fatias.Count == 0) return new DesenhoDoGrafico(tamanho, tamanho, Array.Empty<TracoDoGrafico>());

        var desenho = Graficos.Rosca(fatias.Select(f => new FatiaDoAnel(f.Rotulo, f.Valor, f.Cor)).ToList(), tamanho);
        // ToDictionary throws on a repeated key, so every slice label must be unique. A stroke
        // whose text matches no label keeps the legend it already had.
        var porRotulo = fatias.ToDictionary(f => f.Rotulo, StringComparer.Ordinal);
        return desenho with
        {
            Tracos = desenho.Tracos.Select(t => t.Texto is not null && porRotulo.TryGetValue(t.Texto, out var f)
                ? t with { Legenda = $"{f.Rotulo} · {Pct(f.Percentual)} · {Graficos.Moeda(f.Valor)}" }
                : t).ToList(),
        };
    }

    /// <summary>
    /// O texto da rosca por ativo: onde está o dinheiro, pelo valor de mercado, e quantos
    /// ativos sem cotação ficaram fora dela.
    /// </summary>
    public static string DescreverRosca(IReadOnlyList<FatiaDaCarteira> fatias,
                                        int ativosNaRosca, int semCotacao)
    {
        if (fatias.Count == 0) return "";

        var sb = new System.Text.StringBuilder(
            $"Onde está o dinheiro, pelo valor de mercado de {Graficos.Moeda(TotalDaRosca(fatias))} em " +
            $"{Plural.De(ativosNaRosca, "ativo", "ativos")}: ");
        sb.Append(string.Join("; ", fatias.Select(f => $"{f.Rotulo} {Pct(f.Percentual)} ({Graficos.Moeda(f.Valor)})"))).Append('.');
        if (semCotacao > 0)
            sb.Append(" ").Append(Plural.De(semCotacao, "ativo sem cotação fica", "ativos sem cotação ficam"))
              .Append(" fora da rosca.");
        return sb.ToString();
    }

    /// <summary>A tabela da rosca — a mesma leitura, pra quem usa leitor de tela.</summary>
    public static string TabelaDaRosca(IReadOnlyList<FatiaDaCarteira> fatias)
        => Graficos.Tabela(new[] { "ativo", "valor de mercado (R$)", "%" },
            fatias.Select(f => (IReadOnlyList<string>)new[] { f.Rotulo, f.Valor.ToString("N2", Br), Pct(f.Percentual) }));

    // ------------------------------------------------------------------ as barras de resultado

    /// <summary>
    /// Os ativos que põem barra de resultado: os <see cref="MaximoDeBarras"/> maiores em valor
    /// absoluto do que tem cotação, mostrados do maior ganho à maior perda. O resto continua
    /// na tabela logo abaixo.
    /// </summary>
    public static IReadOnlyList<AtivoNoGrafico> BarrasMostradas(IEnumerable<AtivoNoGrafico> ativos)
        => ativos.Where(a => a.Resultado is not null)
                 .OrderByDescending(a => Math.Abs(a.Resultado!.Value))
                 .ThenBy(a => a.Ativo, StringComparer.Ordinal)
                 .Take(MaximoDeBarras)
                 .OrderByDescending(a => a.Resultado!.Value)
                 .ThenBy(a => a.Ativo, StringComparer.Ordinal)
                 .ToList();

    /// <summary>
    /// As barras do que mais variou: o nome do ativo à esquerda, a barra saindo de um zero
    /// comum, o resultado em reais ao lado. Nulo é o que não foi possível calcular e não vira
    /// barra. O sinal vai no texto: ganho e perda não pedem chave de cor.
    /// </summary>
    public static DesenhoDoGrafico BarrasDeResultado(IReadOnlyList<AtivoNoGrafico> ativos,
                                                     double largura = LarguraDasBarras, double altura = AlturaDasBarras)
    {
        var tracos = new List<TracoDoGrafico>();
        var br = BarrasMostradas(ativos);
        if (br.Count == 0) return new DesenhoDoGrafico(largura, altura, tracos);

        // The row height always uses MaximoDeBarras, not the number of bars shown, so rows keep
        // the same size and fewer bars leave empty space below.
        double passo = altura / MaximoDeBarras;
        var ganhos = br.Where(a => a.Resultado > 0).ToList();
        var perdas = br.Where(a => a.Resultado < 0).ToList();
        decimal maiorGanho = ganhos.Count == 0 ? 0m : ganhos.Max(a => a.Resultado!.Value);
        decimal maiorPerda = perdas.Count == 0 ? 0m : perdas.Max(a => -a.Resultado!.Value);
        // Text width is estimated as characters times LarguraPorLetra plus 8 px of padding. Loss
        // labels reserve room on the left, and gain and zero labels reserve it on the right.
        double TextoPara(IEnumerable<AtivoNoGrafico> br) => br.Select(a => ComSinalEmReais(a.Resultado).Length * LarguraPorLetra + 8).DefaultIfEmpty(0).Max();
        double larguraDoTextoAEsquerda = TextoPara(perdas);
        double larguraDoTextoADireita = Math.Max(TextoPara(ganhos), br.Any(a => a.Resultado == 0m) ? TextoPara(br.Where(a => a.Resultado == 0m)) : 0);
        // The bar area never drops below 20 px, even when the labels would take up the whole
        // width.
        double larguraDasBarras = Math.Max(20, largura - LarguraDoRotulo - larguraDoTextoAEsquerda - larguraDoTextoADireita);

        decimal soma = maiorGanho + maiorPerda;
        // The zero line splits the bar area in proportion to the largest loss and the largest
        // gain. With a loss of 100, a gain of 300 and 200 px of bars, zero sits 50 px into the bar
        // area. Every bar is scaled to the same sum, so those two bars together fill the width.
        double xZero = LarguraDoRotulo + larguraDoTextoAEsquerda + (soma > 0 ? larguraDasBarras * (double)(maiorPerda / soma) : 0);
        tracos.Add(new TracoDoGrafico("grade", $"{P(xZero)},0 {P(xZero)},{P(br.Count * passo)}", "#CBD5E1", null, null));

        for (int i = 0; i < br.Count; i++)
        {
            var a = br[i];
            decimal v = a.Resultado!.Value;
            string compV = ComSinalEmReais(v);
            double yTopo = i * passo + (passo - AlturaDaBarra) / 2;

            // The asset name is shortened to fit the label column: more than 10 characters become
            // the first 9 plus an ellipsis.
            tracos.Add(new TracoDoGrafico("texto", $"0,{P(yTopo - 1)}", CorDoRotulo, Curto(a.Ativo), null));

            // Any nonzero result gets at least 2 px so it stays visible. When every result is
            // zero, the sum is 0 and no bar is drawn, which avoids dividing by zero.
            double w = soma > 0 && v != 0 ? Math.Max(2, larguraDasBarras * (double)(Math.Abs(v) / soma)) : 0;
            string legenda = $"{a.Ativo} · resultado {compV}";

            if (v > 0)
            {
                tracos.Add(new TracoDoGrafico("caminho", Retangulo(xZero, yTopo, w), CorDoGanho, a.Ativo, legenda));
                tracos.Add(new TracoDoGrafico("texto", $"{P(xZero + w + 4)},{P(yTopo - 1)}", CorDoTextoDoGanho, compV, null));
            }
            else if (v < 0)
            {
                tracos.Add(new TracoDoGrafico("caminho", Retangulo(xZero - w, yTopo, w), CorDaPerda, a.Ativo, legenda));
                // The loss label sits to the left of its bar but is clamped so it never runs into
                // the name column.
                tracos.Add(new TracoDoGrafico("texto", $"{P(Math.Max(LarguraDoRotulo, xZero - w - 4 - compV.Length * LarguraPorLetra))},{P(yTopo - 1)}", CorDoTextoDaPerda, compV, null));
            }
            else
                tracos.Add(new TracoDoGrafico("texto", $"{P(xZero + 4)},{P(yTopo - 1)}", "#64748B", compV, null));
        }

        return new DesenhoDoGrafico(largura, altura, tracos);
    }

    /// <summary>
    /// This is the spoken summary of the bars: counts of gains and losses, the extremes, the bars
    /// in screen order, and what was left out. It is empty when no asset has a result.
    /// </summary>
    public static string DescreverBarras(IReadOnlyList<AtivoNoGrafico> ativos, int semCotacao)
    {
        var comC = ativos.Where(a => a.Resultado is not null).ToList();
        if (comC.Count == 0) return "";
        var br = BarrasMostradas(comC);
        // The gain and loss counts, along with the largest of each, cover every asset with a
        // result, not only the bars drawn. The closing sentence says how many were left to the
        // list.
        int ganhos = comC.Count(a => a.Resultado > 0);
        int perdas = comC.Count(a => a.Resultado < 0);

        var sb = new System.Text.StringBuilder(
            $"Resultado por ativo (o valor de mercado menos o custo): {Plural.De(ganhos, "ativo", "ativos")} com ganho e {Plural.De(perdas, "ativo", "ativos")} com perda.");
        var maiorGanho = comC.Where(a => a.Resultado > 0).MaxBy(a => a.Resultado!.Value);
        var maiorPerda = comC.Where(a => a.Resultado < 0).MinBy(a => a.Resultado!.Value);
        if (maiorGanho is not null) sb.Append($" O maior ganho é {maiorGanho.Ativo}, {Graficos.Moeda(maiorGanho.Resultado!.Value)}.");
        if (maiorPerda is not null) sb.Append($" A maior perda é {maiorPerda.Ativo}, {Graficos.Moeda(-maiorPerda.Resultado!.Value)}.");
        sb.Append(' ').Append(string.Join("; ", br.Select(a => a.Ativo + ": " + TextoDoResultado(a.Resultado!.Value)))).Append('.');
        if (comC.Count > br.Count) sb.Append($" O gráfico mostra os {br.Count} maiores; ").Append(
                comC.Count - br.Count == 1 ? "o outro está" : $"os outros {comC.Count - br.Count} estão").Append(" na lista.");
        if (semCotacao > 0) sb.Append(' ').Append(Plural.De(semCotacao, "ativo sem cotação fica", "ativos sem cotação ficam")).Append(" fora do gráfico.");
        return sb.ToString();
    }

    /// <summary>A tabela das barras, pra quem usa leitor de tela — a conta do gráfico, na ordem de tela.</summary>
    public static string TabelaDasBarras(IReadOnlyList<AtivoNoGrafico> ativos)
        => Graficos.Tabela(new[] { "ativo", "resultado (R$)" },
            BarrasMostradas(ativos).Select(a => (IReadOnlyList<string>)new[] { a.Ativo, ComSinal(a.Resultado) }));

    /// <summary>O resultado em palavras: ganho, perda ou zero.</summary>
    internal static string TextoDoResultado(decimal r)
    {
        if (r > 0) return "ganho de " + Graficos.Moeda(r);
        if (r < 0) return "perda de " + Graficos.Moeda(-r);
        return "resultado zero";
    }

    // ------------------------------------------------------------------ retângulos auxiliares

    private static string Curto(string ativo) => ativo.Length > 10 ? ativo[..9] + "…" : ativo;

    private static string Retangulo(double x, double y, double w)
        => $"M {P(x)},{P(y)} h {P(w)} v {P(AlturaDaBarra)} h {P(-w)} z";

    private static string Pct(decimal p) => p.ToString("N1", Br) + "%";

    /// <summary>
    /// Coordinates use the invariant culture because pt-BR would write a decimal comma, and that
    /// would break the path and point strings.
    /// </summary>
    private static string P(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");
    public const string Menos = "−";
    private const string Traco = "—";
}

using System.Globalization;
using System.Text;
using BRABELIX.App.ViewModels;
using BRABELIX.Data;
using BRABELIX.Data.Services;

namespace BRABELIX.App.Services;

/// <summary>
/// OS GRÁFICOS DO CONSOLE. Quem lê olhando a tela vê o gráfico. Quem usa tecnologia
/// assistiva recebe a mesma informação como texto próprio — descrição para
/// leitura de tela e tabela em texto —, não a descrição da imagem.
///
/// Os gráficos são desenho vetorial: um retângulo, um caminho, uma etiqueta, um anel.
///
/// Decisões de desenho:
/// - as cores das contas obedecem a natureza da conta (CorDaNatureza), não a posição numa lista;
/// - a ausência de valor (mês sem despesa, bem sem preço) NÃO é zero: faz a linha ou a barra
///   calarem aquele vão.
/// </summary>
public static class Graficos
{
    /// <summary>A paleta de reserva, pela posição, para a natureza sem cor própria.</summary>
    public static readonly IReadOnlyList<string> Paleta =
    [
        "#3070C0",
        "#16A34A",
        "#D97706",
        "#0D9488",
        "#4F46E5",
        "#0284C7",
        "#7A3B96",
        "#DC2626",
    ];

    /// <summary>
    /// A cor da conta pela natureza dela, não pela ordem numa lista: a cor diz o que a conta
    /// é, e o rótulo no anel continua carregando o texto.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> CorDaNatureza =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Contas"] = "#3070C0",
            ["Renda"] = "#16A34A",
            ["Cripto"] = "#D97706",
            ["Aplicações"] = "#0D9488",
            ["Bens"] = "#4F46E5",
            ["Investimentos"] = "#7A3B96",
            ["Créditos"] = "#0284C7",
        };

    /// <summary>A cor da série pela natureza; se não reconhecer, a da paleta pela posição.</summary>
    public static string CorDe(string natureza, int posicao) =>
        CorDaNatureza.TryGetValue((natureza ?? "").Split(' ')[0], out var cor)
            ? cor
            : Paleta[posicao % Paleta.Count];

    /// <summary>
    /// The colour for the part of income that came from the user's companies, stacked at the base
    /// of the income bar, and for what went to partners, stacked on top of the expense bar.
    /// </summary>
    public const string CorDasEmpresas = "#0F766E";
    public const string CorParaOsSocios = "#D97706";

    /// <summary>Cor da linha da sobra acumulada nos gráficos da conta.</summary>
    public const string CorAcumulado = "#7A3B96";   // violet

    public const string CorLinha = "#3070C0";
    public const string CorReceita = "#16A34A";
    public const string CorDespesa = "#DC2626";
    public const string CorEixo = "#CBD5E1";
    public const string CorTexto = "#64748B";
    public const string CorSemPais = "#94A3B8";
    public const string CorExterior = "#7A3B96";
    public const string CorBrasil = "#0284C7";

    /// <summary>Como o país de cada ativo é decidido, dito junto da descrição do anel.</summary>
    public const string LacunaDePais = "O BRABELIX conta como Brasil, por evidência, o que está em conta em reais, os ativos negociados em reais, as aplicações financeiras (CDB, Tesouro, fundos, previdência), os créditos a receber do Brasil e a cripto em custódia nacional. Exterior é a conta marcada «no exterior», os investimentos no exterior (as ações compradas lá fora) e a cripto em custódia de fora. Os bens não têm país registrado.";

    /// <summary>
    /// A largura a pedir para uma série: no mínimo a pedida, e sempre o bastante para que
    /// cada competência tenha o mínimo por mês.
    /// </summary>
    public static double LarguraNecessaria(int competencias, double larguraPedida = 720) =>
        Math.Max(larguraPedida, AlturaDaBarraDeComposicao + Math.Max(0, competencias) * MinimoPorMes);

    /// <summary>
    /// AlturaDaLinhaCurta doubles as the top margin of the monthly line chart, and AlturaDaFaixa as
    /// its right margin.
    /// </summary>
    public const double Margem = 12, AlturaDoGrafico = 280, TamanhoDaRoscaDoInicio = 234;

    /// <summary>O mínimo de largura por mês desenhado.</summary>
    public const double MinimoPorMes = 3;

    /// <summary>
    /// A largura estimada de um rótulo do eixo dos meses: ninguém mede o texto de fato,
    /// conta-se dez pixels por caractere.
    /// </summary>
    static double LarguraLargaDoRotulo(string texto) => texto.Length * 10;

    /// <summary>
    /// EixoDosValores is the left strip reserved for the value labels; every plot starts at this x.
    /// </summary>
    public const double EixoDosValores = 80, FaixaDosMeses = 22, LarguraDoMes = 64,
        LarguraMinimaDoCartao = 420;
    /// <summary>
    /// Colours with eight hex digits carry alpha first (#AARRGGBB), so these are translucent
    /// versions of CorLinha for the area under the line and for the highlighted target.
    /// </summary>
    public const string CorArea = "#263070C0", CorDoAlvoAceso = "#143070C0";

    /// <summary>O rótulo "aaaa-mm" vira "mmm/aa"; qualquer outro passa como está.</summary>
    public static string MesCurto(string rotulo) =>
        rotulo is { Length: 7 } r && r[4] == '-'
            && int.TryParse(r.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out var ano)
            && int.TryParse(r.AsSpan(5, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var mes)
            && mes is >= 1 and <= 12
            ? Meses[mes - 1] + "/" + (ano % 100).ToString("D2")
            : rotulo;
    /// <summary>
    /// Indexed by month minus one; MesCurto only reaches it after checking the month is 1 to 12.
    /// </summary>
    static readonly string[] Meses = ["jan", "fev", "mar", "abr", "mai", "jun", "jul", "ago", "set", "out", "nov", "dez"];
    /// <summary>
    /// All money and percentages use pt-BR formatting, with a comma decimal and "R$". Coordinates
    /// never use it; see Px.
    /// </summary>
    static readonly CultureInfo Br = new("pt-BR");
    public const double LarguraDaLinhaCurta = 96;
    public const double AlturaDaLinhaCurta = 28;
    /// <summary>
    /// The short line gets one point per day. DescreverLinhaCurta reports a full window as Count −
    /// 1 days, so 91 points read as "últimos 90 dias".
    /// </summary>
    public const int DiasDaLinhaCurta = 90;   // os saldos de cada dia que vão pro gráfico do patrimônio

    /// <summary>A altura da barra de composição.</summary>
    public const double AlturaDaBarraDeComposicao = 92;

    /// <summary>A pista por baixo de cada barra de composição.</summary>
    public const string CorDoTrilho = "#EEF2F7";
    /// <summary>
    /// Caps a single income or expense bar at 22 px however wide the month slot gets.
    /// </summary>
    public const double BarraMaxima = 22;
    /// <summary>
    /// The composition bars are 16 px tall, and the monthly line keeps 16 px free on its right.
    /// </summary>
    const double AlturaDaFaixa = 16, RespiroDaFaixa = 2;

    /// <summary>
    /// O passo entre os meses rotulados: o menor da lista que dá ao rótulo a largura que ele
    /// pede, ou que já cobre todas as competências.
    /// </summary>
    public static int PassoDosMeses(int competencias, double espacoPorMes, double larguraDoRotulo = LarguraDoMes)
    {
        // Candidate steps, in months: monthly, bimonthly, quarterly, half-year, year and multiples
        // of years. For 120 months at 5 px each with a 64 px label, 12 gives 60 < 64 and 24 gives
        // 120 ≥ 64, so every 24th month is labelled.
        foreach (var candidato in new[] { 1, 2, 3, 6, 12, 24, 60, 120, 240, 600 })
            if (candidato * espacoPorMes >= larguraDoRotulo || candidato >= competencias)
                return candidato;
        // Past 600 months of 0 width or less, every 1200th month is labelled, which on any
        // realistic series means only the last one.
        return 1200;
    }

    /// <summary>Os meses que o eixo rotula, contados de trás para frente a partir do último.</summary>
    public static IReadOnlyList<int> MesesComRotulo(int competencias, double espacoPorMes,
        double larguraDoRotulo = LarguraDoMes)
    {
        // Stepping back from the last index means the most recent month always gets a label; the
        // first month only does when the count lines up. Zero months gives an empty list.
        var passo = PassoDosMeses(competencias, espacoPorMes, larguraDoRotulo);
        var meses = new List<int>();
        for (var i = competencias - 1; i >= 0; i -= passo) meses.Add(i);
        // The indices were collected newest first; Reverse hands them back in ascending order for
        // drawing.
        meses.Reverse();
        return meses;
    }

    /// <summary>
    /// Mínimo, passo e número de marcas de um eixo em passos redondos (1, 2, 2,5 e 5 vezes uma
    /// potência de dez) que cobre a série com até cinco marcas.
    /// </summary>
    public static (decimal Minimo, decimal Passo, int Marcas) Escala(decimal min, decimal max)
    {
        // Swapping lets callers pass the bounds in either order.
        if (max < min) (min, max) = (max, min);
        if (max == min)
        {
            // A flat series gets room of 5% of its value, and at least 1, on each side, so 0 and 0
            // become −1 to 1 and the log below never sees zero.
            var folga = Math.Max(Math.Abs(max) * 0.05m, 1m);
            min -= folga; max += folga;
        }
        // A quarter of the span is the step that would give four intervals. Its power of ten is
        // the starting point, and the search begins one power below so finer steps get tried
        // first.
        var largura = (double)(max - min) / 4;
        var base_ = Math.Pow(10, Math.Floor(Math.Log10(largura)));
        foreach (var potencia in new[] { base_ / 10, base_, base_ * 10, base_ * 100 })
            foreach (var fator in new[] { 1d, 2d, 2.5, 5d })
            {
                // For 0 to 1000 the width is 250 and the base 100. Steps 10, 20, 25, 50 and 100
                // give 100, 50, 40, 20 and 10 marks, and 200 gives 5, so the result is (0, 200,
                // 5).
                var passo = (decimal)(fator * potencia);
                if (passo <= 0) continue;
                // The floor and ceiling snap both ends outward to multiples of the step, so the
                // axis always contains the whole series.
                var inicio = Math.Floor(min / passo) * passo;
                var marcas = (int)Math.Round((Math.Ceiling(max / passo) * passo - inicio) / passo);
                if (marcas is >= 1 and <= 5) return (inicio, passo, Math.Max(marcas, 1));
            }
        // If no round step fits in five marks, one interval spans exactly min to max. The step is
        // still positive, because equal bounds were widened above.
        return (min, max - min, 1);
    }

    /// <summary>As cores do leque de incerteza: as faixas, a projeção sem volatilidade e o alvo.</summary>
    public const string CorFaixaLarga = "#2E3070C0",  CorFaixaMeio = "#593070C0", CorDeterministica = "#D97706", CorAlvo = "#16A34A",
        CorMarcaFaixaLarga = "#B9CDEB", CorMarcaFaixaMeio = "#7FA3DA";

    /// <summary>A largura mínima de uma marca da legenda.</summary>
    public const double LarguraDaMarca = 72;

    /// <summary>O texto do passo de uma escala em R$ com o sufixo que o valor pede — "mil" e "mi".</summary>
    public static Func<decimal, string> RotuloDaEscala(decimal maiorAbsoluto, decimal passo)
    {
        // The unit comes from the largest absolute value on the axis, not from the step, so every
        // tick on one axis shares the same suffix.
        var (unidade, sufixo) = maiorAbsoluto >= 1_000_000m ? (1_000_000m, " mi")
            : maiorAbsoluto >= 1_000m ? (1_000m, " mil") : (1m, "");
        // Counts the decimals (at most 2) needed to show t in unit u exactly. For 0.25 million
        // that is 2, giving "R$ 0,25 mi".
        int derCasas(decimal u, decimal t)
        {
            var c = 0;
            while (c < 2 && Math.Round(t / u, c) != t / u) c++;
            return c;
        }
        var casas = derCasas(unidade, passo);
        // When the step still isn't exact at two decimals in this unit, the unit drops by a
        // thousand. For example, "mi" becomes "mil" so a step of 1,500 with a max of 2 million
        // shows as "1,5 mil" rather than a rounded "0 mi".
        if (Math.Round(passo / unidade, casas) != passo / unidade && unidade > 1m)
            (unidade, sufixo, casas) = (unidade / 1000m, unidade / 1000m >= 1000 ? " mil" : "",
                derCasas(unidade / 1000m, passo));
        // Zero always reads "R$ 0" without decimals; negatives put the sign before "R$".
        return v => v == 0 ? "R$ 0"
            : (v < 0 ? "-R$ " : "R$ ") + (Math.Abs(v) / unidade).ToString("N" + casas, Br) + sufixo;
    }

    /// <summary>As linhas da grade e o valor de cada marca no eixo da esquerda.</summary>
    internal static void Grade(List<TracoDoGrafico> tracos, (decimal Minimo, decimal Passo, int Marcas) escala,
        Func<decimal, double> y, double largura, double direita)
    {
        // The label format is chosen from whichever end of the axis is larger in magnitude, so a
        // mostly negative axis still gets "mil" or "mi".
        var rotulo = RotuloDaEscala(
            Math.Max(Math.Abs(escala.Minimo), Math.Abs(escala.Minimo + escala.Passo * escala.Marcas)), escala.Passo);
        // The loop is inclusive: Marcas intervals draw Marcas + 1 lines, the base and the top
        // included.
        for (var i = 0; i <= escala.Marcas; i++)
        {
            var valor = escala.Minimo + escala.Passo * i;
            tracos.Add(new TracoDoGrafico("grade", $"{Px(EixoDosValores)},{Px(y(valor))} {Px(largura - direita)},{Px(y(valor))}", CorEixo));
            // The value text sits at x = 0, 8 px above its grid line, inside the EixoDosValores
            // strip.
            tracos.Add(new TracoDoGrafico("texto", "0," + Px(y(valor) - 8), CorTexto, rotulo(valor)));
        }
    }

    /// <summary>Os rótulos dos meses embaixo do gráfico, espaçados para não se sobreporem.</summary>
    internal static void RotulosDosMeses(List<TracoDoGrafico> tracos, IReadOnlyList<string> rotulos,
        Func<int, double> centro, double espacoPorMes, double largura, double altura)
    {
        // The width each label asks for is estimated at 10 px per character plus 4, with the 64 px
        // default as a floor. This decides the spacing only.
        var maisLargo = rotulos.Count == 0 ? 0 : rotulos.Max(r => LarguraLargaDoRotulo(MesCurto(r)) + 4);
        foreach (var i in MesesComRotulo(rotulos.Count, espacoPorMes, Math.Max(LarguraDoMes, maisLargo)))
        {
            var texto = MesCurto(rotulos[i]);
            // Placement uses a narrower 6.2 px per character to centre the text under its month.
            var w = texto.Length * 6.2;
            // The label is clamped to the right edge first and to x = 56 last, so on a chart too
            // narrow for both, the left bound wins.
            var x = Math.Max(56, Math.Min(centro(i) - w / 2, largura - w));
            tracos.Add(new TracoDoGrafico("texto", Px(x) + "," + Px(altura - FaixaDosMeses + 4), CorTexto, texto));
        }
    }

    /// <summary>Uma área transparente que leva a dica para o ponteiro e o leitor de tela.</summary>
    internal static TracoDoGrafico Alvo(double x, double y, double w, double h, string legenda) =>
        new TracoDoGrafico("alvo", $"{Px(x)},{Px(y)},{Px(Math.Max(1, w))},{Px(Math.Max(1, h))}", "#00000000", null, legenda);

    public static string Moeda(decimal v) => v.ToString("C2", Br);

    static string Pct(decimal fracao) => fracao.ToString("P1", Br);

    /// <summary>
    /// Invariant culture is required here. pt-BR would write "12,5", and the comma would be read as
    /// the x,y separator in the path and point strings.
    /// </summary>
    internal static string Px(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    public static DesenhoDoGrafico Linha(IReadOnlyList<PontoDaSerie> serie,
        double largura = 720, double altura = AlturaDoGrafico)
    {
        // The width grows with the month count (see LarguraNecessaria), so a long series scrolls
        // instead of crushing its months below 3 px.
        largura = LarguraNecessaria(serie.Count, largura);
        var tracos = new List<TracoDoGrafico>();
        var valores = serie.Where(p => p.Valor.HasValue).Select(p => p.Valor!.Value).ToList();
        // With no measured month the chart is returned empty, with no axis, rather than drawn as a
        // line at zero.
        if (valores.Count == 0) return new(largura, altura, tracos);

        var min = valores.Min();
        var max = valores.Max();
        var (baixo, passo, marcas) = Escala(min, max);
        // The top of the axis is the last grid line, not the series maximum, so the line and the
        // grid share one mapping.
        var alto = baixo + passo * marcas;
        var chao = altura - FaixaDosMeses;
        var util = largura - EixoDosValores - AlturaDaFaixa;
        // The plot runs from y = 28 (the top margin) down to the month label strip.
        var alturaUtil = chao - AlturaDaLinhaCurta;

        Grade(tracos, (baixo, passo, marcas), Y, largura, AlturaDaFaixa);

        // o trecho entre dois meses com valor; mês sem valor QUEBRA o trecho em vez de virar zero
        double X(int i) => serie.Count > 1 ? EixoDosValores + i * util / (serie.Count - 1) : EixoDosValores + util / 2;
        // Escala always returns a positive step and at least one mark, so alto − baixo is never
        // zero here.
        double Y(decimal v) => AlturaDaLinhaCurta + (double)((alto - v) / (alto - baixo)) * alturaUtil;

        var areas = new StringBuilder();
        var pontosDoTrecho = new List<(double X, double Y)>();

        void FechaTrecho()
        {
            // A run of one month gets no area, since a single point encloses none; it still gets
            // its dot below.
            if (pontosDoTrecho.Count > 1)
            {
                // Each run is closed down to the floor at its own first and last x, so a gap
                // leaves a real hole in the fill.
                areas.Append("M ").Append(Px(pontosDoTrecho[0].X)).Append(',').Append(Px(chao));
                foreach (var (px, py) in pontosDoTrecho) areas.Append(" L ").Append(Px(px)).Append(',').Append(Px(py));
                areas.Append(" L ").Append(Px(pontosDoTrecho[^1].X)).Append(',').Append(Px(chao)).Append(" Z ");
            }
            pontosDoTrecho.Clear();
        }
        for (var i = 0; i < serie.Count; i++)
            if (serie[i].Valor is { } sv) pontosDoTrecho.Add((X(i), Y(sv))); else FechaTrecho();
        FechaTrecho();

        if (areas.Length > 0) tracos.Add(new TracoDoGrafico("area", areas.ToString().TrimEnd(), CorArea));

        // A zero line is drawn only when the series crosses zero; otherwise zero may be off the
        // axis.
        if (min < 0 && max > 0)
            tracos.Add(new TracoDoGrafico("linha", $"{Px(EixoDosValores)},{Px(Y(0))} {Px(largura - AlturaDaFaixa)},{Px(Y(0))}", Graficos.CorEixo));

        var trecho = new StringBuilder();
        var marcosDaSerie = new StringBuilder();

        void FechaLinha()
        {
            if (trecho.Length == 0) return;
            tracos.Add(new TracoDoGrafico("linha", trecho.ToString().TrimEnd(), Graficos.CorLinha));
            trecho.Clear();
        }
        for (var i = 0; i < serie.Count; i++)
            if (serie[i].Valor is { } v)
            {
                var (x, yy) = (X(i), Y(v));
                trecho.Append(Px(x)).Append(',').Append(Px(yy)).Append(' ');
                // Each point is a 3 px radius circle written as two half arcs, because one arc
                // whose start and end are the same point draws nothing.
                marcosDaSerie.Append("M ").Append(Px(x - 3)).Append(',').Append(Px(yy))
                    .Append($" a {Px(3)},{Px(3)} 0 1,0 {Px(6)},0 a {Px(3)},{Px(3)} 0 1,0 {Px(-6)},0 z ");
            }
            else FechaLinha();
        FechaLinha();
        // The dots are added even for isolated months, so a measured month between two gaps stays
        // visible without a line.
        tracos.Add(new TracoDoGrafico("caminho", marcosDaSerie.ToString().TrimEnd(), Graficos.CorLinha));

        RotulosDosMeses(tracos, serie.Select(p => p.Rotulo).ToList(), i => X(i), serie.Count <= 1 ? util : util / (serie.Count - 1), largura, altura);

        // o rótulo do último valor: abaixo do ponto quando a linha veio descendo e cabe, ou quando não cabe acima
        for (var i = serie.Count - 1; i >= 0; i--)
            if (serie[i].Valor is { } v)
            {
                var rotulo = Moeda(v);
                var w = rotulo.Length * 6.3;
                // The last value's label goes to the left of its point, kept inside the plot
                // horizontally.
                var x = Math.Max(EixoDosValores, Math.Min(X(i) - w - 4, largura - w - 2));
                // Compares with the nearest earlier measured value, skipping gaps, to know whether
                // the line arrived descending.
                var anterior = serie.Take(i).Reverse().Select(p => p.Valor).FirstOrDefault(p => p is not null);
                var cima = anterior is { } a && a > v;
                var cabeAbaixo = Y(v) + 6 + AlturaDaFaixa <= chao;
                // The label goes below the point when the line came down and there is room, or
                // when placing it 20 px above would leave the canvas; otherwise it goes above.
                tracos.Add(new TracoDoGrafico("texto", Px(x) + "," + Px(cima && cabeAbaixo || Y(v) - 20 < 0 ? Y(v) + 6 : Y(v) - 20), Graficos.CorLinha, rotulo));
                break;
            }
        // Um alvo por mês, do meio do vão anterior ao meio do seguinte, com a dica daquele mês.
        var espacoPorMes = serie.Count <= 1 ? util : util / (serie.Count - 1);
        for (var i = 0; i < serie.Count; i++)
        {
            var p = serie[i];
            var texto = p.Valor is { } tv
                ? Graficos.MesCurto(p.Rotulo) + " · patrimônio " + Moeda(tv) +
                  (p.Parcial ? " · retrato parcial: há item sem valor conhecido" : "")
                : Graficos.MesCurto(p.Rotulo) + " · sem medida";
            // Each target spans half a slot on each side of its month. The first is allowed to
            // start half a slot left of the axis, and the last is clipped at the canvas edge.
            var ox = Math.Max(EixoDosValores - espacoPorMes / 2, X(i) - espacoPorMes / 2);
            var fx = Math.Min(largura, X(i) + espacoPorMes / 2);
            tracos.Add(Alvo(ox, AlturaDaLinhaCurta, fx - ox, chao - AlturaDaLinhaCurta, texto));
        }

        return new(largura, altura, tracos);
    }

    /// <summary>O valor compacto para o eixo: "R$ 86 mil", "R$ 15,26 mi".</summary>
    public static string Compacto(decimal v)
    {
        var a = Math.Abs(v);
        // Millions keep up to two decimals and thousands none, so 86,499 reads "R$ 86 mil" and
        // 15,260,000 reads "R$ 15,26 mi".
        if (a >= 1_000_000m) return "R$ " + (v / 1_000_000m).ToString("0.##", Br) + " mi";
        if (a >= 1_000m) return "R$ " + (v / 1_000m).ToString("0", Br) + " mil";
        return v.ToString("C0", Br);
    }

    /// <summary>
    /// O valor arredondado por extenso, com uma casa: "R$ 86,5 mil", "R$ 1,2 milhão",
    /// "R$ 15,3 milhões".
    /// </summary>
    public static string CompactoPorExtenso(decimal v)
    {
        // The value is rounded to one decimal, half away from zero, and "0.#" drops a trailing
        // zero, so 1.0 reads "1".
        string um(decimal x) => Math.Round(x, 1, MidpointRounding.AwayFromZero).ToString("0.#", Br);
        var a = Math.Abs(v);
        if (a >= 1_000_000_000m)
        {
            var bi = Math.Round(v / 1_000_000_000m, 1, MidpointRounding.AwayFromZero);
            return "R$ " + um(bi) + (Math.Abs(bi) >= 2 ? " bilhões" : " bilhão");
        }
        // The million branch starts at 999,950 rather than 1,000,000 because anything from there
        // up rounds to 1.0 million. Below it, the thousand branch would print "R$ 1000 mil".
        if (a >= 999_950m)
        {
            var mi = Math.Round(v / 1_000_000m, 1, MidpointRounding.AwayFromZero);
            // Singular below 2 after rounding, so 1.9 reads "milhão" and 2.0 reads "milhões".
            return "R$ " + um(mi) + (Math.Abs(mi) >= 2 ? " milhões" : " milhão");
        }
        return a >= 1000 ? "R$ " + um(v / 1000) + " mil" : v.ToString("C0", Br);
    }

    /// <summary>
    /// O leque da projeção: as faixas de 10% a 90% e de 25% a 75% dos cenários, a mediana,
    /// a projeção sem volatilidade e, quando há, o alvo de independência.
    /// </summary>
    public static DesenhoDoGrafico Leque(IReadOnlyList<FaixaDoAno> faixa, IReadOnlyList<AnoProjetado> anos,
        decimal? alvo, double largura = 860, double altura = 330)
    {
        var tracos = new List<TracoDoGrafico>();
        if (anos.Count == 0) return new(largura, altura, tracos);

        // The bands are drawn only when there is exactly one band per projected year; otherwise
        // they are dropped and only the deterministic line remains.
        var comFaixa = faixa is { Count: > 0 } && faixa.Count == anos.Count;
        var valores = anos.Select(a => a.Real).ToList();
        if (comFaixa)
        {
            valores.AddRange(faixa.Select(f => f.P90));
            valores.AddRange(faixa.Select(f => f.P10));
        }
        var comAlvo = alvo is { } valorDoAlvo && valorDoAlvo > 0;
        // The target adds 5% headroom so its dashed line and label don't sit on the top edge.
        if (comAlvo) valores.Add(alvo!.Value * 1.05m);

        // Forcing max ≥ 1 and min ≤ 0 keeps zero on the axis and max − min positive, so Y never
        // divides by zero, even for an all-zero projection.
        var max = Math.Max(valores.Max(), 1m);
        var min = Math.Min(valores.Min(), 0m);
        var n = anos.Count;
        double X(int i) => n > 1 ? EixoDosValores + i * (largura - EixoDosValores - 44) / (n - 1) : EixoDosValores;
        // The plot has 34 px at the top for the legend and 26 px at the bottom for the year
        // labels.
        double Y(decimal v) => 34 + (double)((max - v) / (max - min)) * (altura - 34 - 26);

        // Five evenly spaced lines across min to max. Unlike Escala, these values are not rounded,
        // so Compacto does the rounding in the label.
        for (var i = 0; i <= 4; i++)
        {
            var v = min + (max - min) * i / 4;
            tracos.Add(new TracoDoGrafico("grade", $"{Px(EixoDosValores)},{Px(Y(v))} {Px(largura - 44)},{Px(Y(v))}", CorEixo));
            tracos.Add(new TracoDoGrafico("texto", "0," + Px(Y(v) - 8), CorTexto, Compacto(v)));
        }

        // Up to 11 years every year is labelled, up to 21 every other year, and beyond that every
        // fifth.
        var passo = n <= 11 ? 1 : n <= 21 ? 2 : 5;
        for (var k = 0; k < n; k += passo)
            if (k == 0 || n - 1 - k >= passo / 2d)
                tracos.Add(new TracoDoGrafico("texto", Px(X(k) - Margem) + "," + Px(altura - 18), CorTexto,
                    anos[k].Ano == 0 ? "hoje" : $"ano {anos[k].Ano}"));
        // The final year is always labelled separately, slightly left of its point so it fits.
        if (n > 1)
            tracos.Add(new TracoDoGrafico("texto", Px(X(n - 1) - 18) + "," + Px(altura - 18), CorTexto, $"ano {anos[^1].Ano}"));

        string Faixa(Func<FaixaDoAno, decimal> alto, Func<FaixaDoAno, decimal> baixo)
        {
            // The band outline runs along the upper percentile from left to right and back along
            // the lower one from right to left, closing one polygon per band.
            var s = new StringBuilder("M ");
            for (var i = 0; i < n; i++)
                s.Append(Px(X(i))).Append(',').Append(Px(Y(alto(faixa[i])))).Append(i == 0 ? " L " : " ");
            for (var i = n - 1; i >= 0; i--)
                s.Append(Px(X(i))).Append(',').Append(Px(Y(baixo(faixa[i])))).Append(' ');
            return s.Append('Z').ToString();
        }
        string Pontos(Func<int, decimal> valor) =>
            string.Join(" ", Enumerable.Range(0, n).Select(i => Px(X(i)) + "," + Px(Y(valor(i)))));

        if (comFaixa)
        {
            // The wide band is added before the middle band so the darker middle band paints on
            // top.
            tracos.Add(new TracoDoGrafico("caminho", Faixa(f => f.P90, f => f.P10), CorFaixaLarga));
            tracos.Add(new TracoDoGrafico("caminho", Faixa(f => f.P75, f => f.P25), CorFaixaMeio));
        }
        tracos.Add(new TracoDoGrafico("tracejada", Pontos(i => anos[i].Real), CorDeterministica));
        if (comFaixa) tracos.Add(new TracoDoGrafico("linha", Pontos(i => faixa[i].P50), CorLinha));
        if (comAlvo)
        {
            var ya = Y(alvo!.Value);
            tracos.Add(new TracoDoGrafico("tracejada", $"{Px(EixoDosValores)},{Px(ya)} {Px(largura - 44)},{Px(ya)}", CorAlvo));
            tracos.Add(new TracoDoGrafico("texto", Px(largura - 44 + 4) + "," + Px(ya - 8), CorAlvo, "alvo"));
        }

        var x = EixoDosValores;
        void Marca(string rotulo, string cor)
        {
            tracos.Add(new TracoDoGrafico("marca", Px(x) + ",4", cor, rotulo));
            // Legend marks are laid out left to right, each advancing by a 24 px swatch plus about
            // 6.2 px per character.
            x += 24 + rotulo.Length * 6.2;
        }
        if (comFaixa)
        {
            Marca("10% a 90% dos cenários", CorMarcaFaixaLarga);
            Marca("25% a 75%", CorMarcaFaixaMeio);
            Marca("mediana", CorLinha);
        }
        Marca("sem volatilidade", CorDeterministica);
        if (comAlvo) Marca("alvo de independência", CorAlvo);

        return new(largura, altura, tracos);
    }

    /// <summary>Descrição do leque: onde a projeção termina, com e sem volatilidade, e o alvo.</summary>
    public static string DescreverLeque(IReadOnlyList<FaixaDoAno> faixa, IReadOnlyList<AnoProjetado> anos, decimal? alvo)
    {
        if (anos.Count == 0) return "";
        var semVolatilidade = anos[^1].Real.ToString("C0", Br);
        // The band text reads the last band entry whenever any band exists, even when Leque
        // dropped the bands for a count mismatch.
        var texto = faixa is not { Count: > 0 }
            ? "No fim do horizonte, em valor de hoje, a projeção sem volatilidade dá " + semVolatilidade + "."
            : $"No fim do horizonte, em valor de hoje: mediana dos cenários de {faixa[^1].P50.ToString("C0", Br)}, com 80% deles entre {faixa[^1].P10.ToString("C0", Br)} e {faixa[^1].P90.ToString("C0", Br)}; sem volatilidade, {semVolatilidade}.";
        return alvo is { } a && a > 0
            ? texto + " O alvo de independência é " + a.ToString("C0", Br) + "."
            : texto;
    }

    /// <summary>
    /// Receita e despesa lado a lado por mês: a receita vinda das empresas empilhada na base da
    /// receita, o que foi para os sócios em cima da despesa, e a sobra acumulada como linha.
    /// </summary>
    public static DesenhoDoGrafico BarrasPareadas(IReadOnlyList<ParDaSerie> serie,
        double largura = 720, double altura = AlturaDoGrafico)
    {
        largura = LarguraNecessaria(serie.Count, largura);
        var tracos = new List<TracoDoGrafico>();
        var comValor = serie.Where(p => p.Receita.HasValue || p.Despesa.HasValue).ToList();
        if (comValor.Count == 0) return new(largura, altura, tracos);

        // The ceiling covers the expense plus partner payouts together, since those two stack in
        // one bar; a negative payout counts as 0.
        var teto = comValor.Max(p => Math.Max(p.Receita ?? 0, (p.Despesa ?? 0) + Math.Max(0m, p.ParaOsSocios ?? 0)));
        var temEscala = teto > 0;
        if (!temEscala) teto = 1;
        var escala = temEscala ? Escala(0, teto) : (Minimo: 0m, Passo: 1m, Marcas: 1);
        var acumulados = serie.Where(p => p.Acumulado.HasValue).Select(p => p.Acumulado!.Value).ToList();
        if (temEscala && acumulados.Count > 0)
            escala = Escala(Math.Min(0, acumulados.Min()), Math.Max(teto, acumulados.Max()));
        var baixo = 0m;
        if (temEscala)
        {
            baixo = escala.Minimo;
            // From here the floor and ceiling are the grid ends, not the data extremes.
            teto = escala.Minimo + escala.Passo * escala.Marcas;
        }

        var util = largura - EixoDosValores - Margem;
        var chao = altura - FaixaDosMeses;
        var alturaUtil = chao - 24;
        // The count is at least 1 here, because comValor is not empty.
        var vao = util / serie.Count;
        var barra = Math.Min(vao * 0.42, BarraMaxima);
        var entre = Math.Min(1, vao * 0.06);
        // Each month's slot holds two bars at 42% of the slot (capped at 22 px) with at most 1 px
        // between them, centred by the equal margin on both sides.
        var recuo = (vao - (2 * barra + entre)) / 2;
        double Y(decimal v) => chao - (double)((v - baixo) / (teto - baixo)) * alturaUtil;
        // Altura scales a magnitude without the floor offset, while Y places a value on the axis.
        // Bars are drawn up from Y(0) with Altura.
        double Altura(decimal v) => (double)(v / (teto - baixo)) * alturaUtil;
        double Centro(int i) => EixoDosValores + i * vao + vao / 2;
        var zero = Y(0);

        if (temEscala) Grade(tracos, escala, Y, largura, Margem);
        tracos.Add(new TracoDoGrafico("linha", $"{Px(EixoDosValores)},{Px(zero)} {Px(largura - Margem)},{Px(zero)}", CorEixo));

        var receitas = new StringBuilder();
        var despesas = new StringBuilder();
        var dasEmpresas = new StringBuilder();
        var paraOsSocios = new StringBuilder();
        for (var i = 0; i < serie.Count; i++)
        {
            var x = EixoDosValores + i * vao + recuo;
            if (serie[i].Receita is { } receita && receita > 0)
            {
                // The company share is held to the range 0 to the month's income, so the stacked
                // parts never exceed the income bar.
                var daEmpresa = Math.Min(receita, Math.Max(0, serie[i].DasEmpresas ?? 0));
                if (daEmpresa > 0) dasEmpresas.Append(Retangulo(x, zero, barra, Altura(daEmpresa)));
                if (receita - daEmpresa > 0) receitas.Append(Retangulo(x, zero - Altura(daEmpresa), barra, Altura(receita - daEmpresa)));
            }
            if (serie[i].Despesa is { } despesa && despesa > 0)
                despesas.Append(Retangulo(x + barra + entre, zero, barra, Altura(despesa)));
            if (serie[i].ParaOsSocios is { } socios && socios > 0)
            {
                // Partner payouts start on top of the expense bar, or at zero when the month has
                // no positive expense.
                var emCima = serie[i].Despesa is { } d && d > 0 ? Altura(d) : 0;
                paraOsSocios.Append(Retangulo(x + barra + entre, zero - emCima, barra, Altura(socios)));
            }
        }
        // Income and expense paths are always added, even when empty; the company and partner
        // layers only when they have something.
        tracos.Add(new TracoDoGrafico("caminho", receitas.ToString().TrimEnd(), CorReceita));
        tracos.Add(new TracoDoGrafico("caminho", despesas.ToString().TrimEnd(), CorDespesa));
        if (dasEmpresas.Length > 0) tracos.Add(new TracoDoGrafico("caminho", dasEmpresas.ToString().TrimEnd(), CorDasEmpresas));
        if (paraOsSocios.Length > 0) tracos.Add(new TracoDoGrafico("caminho", paraOsSocios.ToString().TrimEnd(), CorParaOsSocios));

        var comAcumulado = temEscala && acumulados.Count > 0;
        var rotuloDoAcumulado = "sobra acumulada";
        if (comAcumulado)
        {
            var trecho = new List<(double X, double Y)>();
            // um mês isolado vira um traço curto, para continuar visível
            void FechaTrecho()
            {
                // A month with a measured value between two gaps becomes a 6 px horizontal stroke,
                // because a one-point polyline doesn't show.
                if (trecho.Count == 1)
                    trecho = [(trecho[0].X - 3, trecho[0].Y), (trecho[0].X + 3, trecho[0].Y)];
                if (trecho.Count > 0)
                    tracos.Add(new TracoDoGrafico("linha", string.Join(" ", trecho.Select(p => Px(p.X) + "," + Px(p.Y))), CorAcumulado));
                trecho.Clear();
            }
            for (var i = 0; i < serie.Count; i++)
                if (serie[i].Acumulado is { } acumulado) trecho.Add((Centro(i), Y(acumulado)));
                else FechaTrecho();
            FechaTrecho();
            // The legend text carries the last known accumulated value, with an explicit "+" when
            // positive.
            if (serie.LastOrDefault(p => p.Acumulado.HasValue)?.Acumulado is { } ultimo)
                rotuloDoAcumulado = "sobra acumulada: " + (ultimo > 0 ? "+" : "") + Moeda(ultimo);
        }

        RotulosDosMeses(tracos, serie.Select(p => p.Rotulo).ToList(), Centro, vao, largura, altura);

        // The legend order follows the stacking: income, its company part, expense, then the
        // partner part on top.
        var series = new List<(string Cor, string Nome)> { (CorReceita, "receita") };
        if (dasEmpresas.Length > 0) series.Add((CorDasEmpresas, "das empresas"));
        series.Add((CorDespesa, "despesa"));
        if (paraOsSocios.Length > 0) series.Add((CorParaOsSocios, "para os sócios"));
        if (comAcumulado) series.Add((CorAcumulado, rotuloDoAcumulado));
        tracos.AddRange(Legenda(largura, series.ToArray()));

        for (var i = 0; i < serie.Count; i++)
            tracos.Add(Alvo(EixoDosValores + i * vao, 24, vao, chao - 24, DicaDoMes(serie[i])));

        return new(largura, altura, tracos);
    }

    /// <summary>A dica de um mês das barras: receita, despesa, resultado e o que passou fora do consumo.</summary>
    public static string DicaDoMes(ParDaSerie p)
    {
        var s = new StringBuilder(MesCurto(p.Rotulo));
        // A month with neither income nor expense gets a single "sem lançamento". The amounts that
        // passed outside consumption are still appended below.
        if (!p.Receita.HasValue && !p.Despesa.HasValue) s.Append(" · sem lançamento");
        else
        {
            s.Append(" · receita ").Append(p.Receita is { } r ? Moeda(r) : "sem lançamento");
            s.Append(" · despesa ").Append(p.Despesa is { } d ? Moeda(d) : "sem lançamento");
            // The result appears only when both sides are known; a missing side is not treated as
            // zero.
            if (p.Receita is { } receita && p.Despesa is { } despesa)
                s.Append(" · resultado ").Append(Moeda(receita - despesa));
            if ((p.DasEmpresas ?? 0) != 0)
                s.Append(" · da receita, vieram das suas empresas ").Append(Moeda(p.DasEmpresas!.Value));
            if ((p.ParaOsSocios ?? 0) != 0)
                s.Append(" · para os sócios ").Append(Moeda(p.ParaOsSocios!.Value));
            if (p.Acumulado is { } acumulado)
                s.Append(" · sobra acumulada ").Append(acumulado > 0 ? "+" : "").Append(Moeda(acumulado));
        }
        if ((p.ForaQueSaiu ?? 0) != 0)
            s.Append(" · fora do consumo, saíram ").Append(Moeda(p.ForaQueSaiu!.Value));
        if ((p.ForaQueEntrou ?? 0) != 0)
            s.Append(" · fora do consumo, entraram ").Append(Moeda(p.ForaQueEntrou!.Value));
        return s.ToString();
    }

    /// <summary>A legenda no alto, alinhada à direita, uma marca por série.</summary>
    static IEnumerable<TracoDoGrafico> Legenda(double largura, params (string Cor, string Nome)[] series)
    {
        // The total width of all marks is subtracted up front so the legend ends at the right
        // margin.
        var x = largura - Margem - series.Sum(s => LarguraDaMarcaDe(s.Nome));
        foreach (var (cor, nome) in series)
        {
            yield return new TracoDoGrafico("marca", Px(x) + ",2", cor, nome);
            x += LarguraDaMarcaDe(nome);
        }
    }

    /// <summary>
    /// Each mark takes at least 72 px, or 18 px of swatch plus 6.5 px per character, whichever is
    /// larger.
    /// </summary>
    internal static double LarguraDaMarcaDe(string nome) => Math.Max(LarguraDaMarca, 18 + nome.Length * 6.5);

    /// <summary>
    /// Os raios das coroas, em fração do tamanho: anel interno 0,20–0,34, externo 0,37–0,47;
    /// a rosca vai de 0,27 a 0,47.
    /// </summary>
    public const double RaioInternoDentro = 0.20, RaioExternoDentro = 0.34,
        RaioInternoFora = 0.37, RaioExternoFora = 0.47,
        RaioInternoRosca = 0.27, RaioExternoRosca = 0.47;

    /// <summary>O anel de duas coroas: a interna por natureza, a externa por onde está registrado.</summary>
    public static DesenhoDoGrafico Anel(IReadOnlyList<FatiaDoAnel> interno, IReadOnlyList<FatiaDoAnel> externo,
        double tamanho = 170)
    {
        var tracos = new List<TracoDoGrafico>();
        var cx = tamanho / 2;
        // Both rings share one centre. The inner ring gets radii 0.20–0.34 of the size and the
        // outer 0.37–0.47, which leaves a 0.03 gap between them.
        tracos.AddRange(Coroa(interno, cx, cx, tamanho * RaioInternoDentro, tamanho * RaioExternoDentro));
        tracos.AddRange(Coroa(externo, cx, cx, tamanho * RaioInternoFora, tamanho * RaioExternoFora));
        return new(tamanho, tamanho, tracos);
    }

    /// <summary>A rosca: o mesmo anel com só uma coroa.</summary>
    public static DesenhoDoGrafico Rosca(IReadOnlyList<FatiaDoAnel> fatias, double tamanho = 170)
    {
        var cx = tamanho / 2;
        // The literal 0.47 here matches RaioExternoRosca.
        return new(tamanho, tamanho, [.. Coroa(fatias, cx, cx, tamanho * RaioInternoRosca, tamanho * 0.47)]);
    }

    /// <summary>
    /// Uma coroa: um setor por fatia positiva. A fatia que dá a volta quase inteira vira dois
    /// setores, porque um arco só não fecha o círculo.
    /// </summary>
    static IEnumerable<TracoDoGrafico> Coroa(IReadOnlyList<FatiaDoAnel> fatias, double cx, double cy, double ri, double ro)
    {
        // Only positive slices count toward the total and get drawn; zero and negative ones are
        // left out. An all-nonpositive list draws no ring.
        var total = fatias.Where(f => f.Valor > 0).Sum(f => f.Valor);
        if (total <= 0) yield break;
        // Slices start at 12 o'clock and, with y pointing down, proceed clockwise.
        double a0 = -Math.PI / 2;
        foreach (var f in fatias.Where(f => f.Valor > 0))
        {
            var varre = (double)(f.Valor / total) * 2 * Math.PI;
            // A slice over 99.95% of the circle is split in two halves; an arc whose endpoints
            // nearly coincide would otherwise render as nothing or as a sliver.
            var partes = varre > 2 * Math.PI * 0.9995 ? 2 : 1;
            var legenda = f.Rotulo + " · " + (f.Valor / total).ToString("P1", Br) + " · " + Moeda(f.Valor);
            for (var i = 0; i < partes; i++)
                yield return new TracoDoGrafico("caminho", Setor(cx, cy, ri, ro, a0 + i * varre / partes, a0 + (i + 1) * varre / partes), f.Cor, f.Rotulo, legenda);
            a0 += varre;
        }
    }

    static string Setor(double cx, double cy, double ri, double ro, double a0, double a1)
    {
        // The large-arc flag is needed once the sector spans more than half a turn; otherwise the
        // arc would take the short way round.
        int Lg() => a1 - a0 > Math.PI ? 1 : 0;
        (double X, double Y) P(double r, double a) => (cx + r * Math.Cos(a), cy + r * Math.Sin(a));
        var (x1, y1) = P(ro, a0); var (x2, y2) = P(ro, a1);
        var (x3, y3) = P(ri, a1); var (x4, y4) = P(ri, a0);
        // The outer arc sweeps forward (flag 1) and the inner arc back (flag 0), so the outline
        // closes as a single ring segment.
        return $"M {Px(x1)},{Px(y1)} A {Px(ro)},{Px(ro)} 0 {Lg()} 1 {Px(x2)},{Px(y2)} " +
               $"L {Px(x3)},{Px(y3)} A {Px(ri)},{Px(ri)} 0 {Lg()} 0 {Px(x4)},{Px(y4)} z";
    }

    /// <summary>Descrição de uma série que sobe e desce ao longo de meses.</summary>
    public static string DescreverLinha(string doQue, IReadOnlyList<PontoDaSerie> serie)
    {
        // An empty series and a series with no measured month get different texts; neither is
        // reported as zero.
        if (serie.Count == 0) return doQue + ": sem competência no período.";
        var comValor = serie.Where(p => p.Valor.HasValue).ToList();
        if (comValor.Count == 0) return $"{doQue} de {serie[0].Rotulo} a {serie[^1].Rotulo}: nenhum mês com medida — o gráfico fica vazio de propósito (ausência não é zero).";
        // The first and last entries are the first and last measured months, which may differ from
        // the period ends quoted in serie[0] and serie[^1].
        var primeiro = comValor[0];
        var ultimo = comValor[^1];
        // On ties MaxBy and MinBy keep the earliest month.
        var maior = comValor.MaxBy(p => p.Valor!.Value)!;
        var menor = comValor.MinBy(p => p.Valor!.Value)!;
        var variacao = ultimo.Valor!.Value - primeiro.Valor!.Value;
        var s = new StringBuilder();
        s.Append($"{doQue} de {serie[0].Rotulo} a {serie[^1].Rotulo}: {comValor.Count} de {serie.Count} meses com medida; ");
        s.Append($"começa em {Moeda(primeiro.Valor!.Value)} ({primeiro.Rotulo}) e termina em ");
        s.Append($"{Moeda(ultimo.Valor!.Value)} ({ultimo.Rotulo}), ");
        s.Append(variacao == 0 ? "sem variação" : variacao > 0 ? "alta de " + Moeda(variacao) : "queda de " + Moeda(-variacao));
        s.Append($"; maior {Moeda(maior.Valor!.Value)} em {maior.Rotulo}; menor {Moeda(menor.Valor!.Value)} em {menor.Rotulo}.");
        var semValor = serie.Count - comValor.Count;
        if (semValor > 0) s.Append($" {Plural.De(semValor, "mês", "meses")} sem medida — o gráfico deixa o vão em branco.");
        var parciais = comValor.Count(p => p.Parcial);
        if (parciais > 0) s.Append($" {Plural.De(parciais, "retrato parcial", "retratos parciais")}: item sem valor conhecido.");
        return s.ToString();
    }
    /// <summary>
    /// Produces the screen reader text for BarrasPareadas, with totals, peaks and the months that
    /// are missing.
    /// </summary>
    public static string DescreverBarras(IReadOnlyList<ParDaSerie> serie)
    {
        if (serie.Count == 0) return "Receita e despesa por mês: sem competência no período.";
        // A month counts as having entries if it has income, expense or any movement outside
        // consumption, even when its bars are empty.
        var comValor = serie.Where(p => p.Receita.HasValue || p.Despesa.HasValue || p.ForaQueSaiu.HasValue || p.ForaQueEntrou.HasValue).ToList();
        if (comValor.Count == 0) return $"Receita e despesa por mês de {serie[0].Rotulo} a {serie[^1].Rotulo}: nenhum mês com lançamento — o gráfico fica vazio de propósito (ausência não é zero).";
        var receita = comValor.Sum(p => p.Receita ?? 0);
        var despesa = comValor.Sum(p => p.Despesa ?? 0);
        // The peak months treat a missing side as 0, so the reported peak can be a month with no
        // income recorded.
        var maiorReceita = comValor.MaxBy(p => p.Receita ?? 0)!;
        var maiorDespesa = comValor.MaxBy(p => p.Despesa ?? 0)!;
        var s = new StringBuilder();
        s.Append($"Receita e despesa por mês de {serie[0].Rotulo} a {serie[^1].Rotulo}: {comValor.Count} de {serie.Count} meses com lançamento; ");
        s.Append($"receita total {Moeda(receita)}, despesa total {Moeda(despesa)}, resultado {Moeda(receita - despesa)}; ");
        s.Append($"maior receita {Moeda(maiorReceita.Receita ?? 0)} em {maiorReceita.Rotulo}; maior despesa {Moeda(maiorDespesa.Despesa ?? 0)} em {maiorDespesa.Rotulo}.");
        // O que veio das empresas e o que saiu para os sócios é dito à parte.
        var dasEmpresas = comValor.Sum(p => p.DasEmpresas ?? 0);
        if (dasEmpresas != 0) s.Append($" Da receita, {Moeda(dasEmpresas)} vieram das suas empresas (pró-labore, dividendos).");
        var paraSocios = comValor.Sum(p => p.ParaOsSocios ?? 0);
        if (paraSocios != 0) s.Append($" Para os sócios saíram {Moeda(paraSocios)}, fora da despesa da empresa.");
        // O movimento que passou pelas contas sem virar receita nem despesa não aparece nas barras.
        var saiu = comValor.Sum(p => p.ForaQueSaiu ?? 0);
        var entrou = comValor.Sum(p => p.ForaQueEntrou ?? 0);
        if (saiu != 0 || entrou != 0)
            s.Append(" Além disso, fora do consumo (aporte, transferência ou lançamento sem categoria): ")
             .Append(saiu != 0 && entrou != 0 ? "saíram " + Moeda(saiu) + " e entraram " + Moeda(entrou)
                : saiu != 0 ? "saíram " + Moeda(saiu) : "entraram " + Moeda(entrou))
             .Append(" — esse dinheiro andou na conta, não entra em receita nem em despesa, e por isso não aparece nas barras.");
        // Uses the last month that has an accumulated value, not the period's last month.
        var ultimo = comValor.LastOrDefault(p => p.Acumulado.HasValue);
        if (ultimo?.Acumulado is { } acumulado)
            s.Append($" A sobra acumulada (a linha) termina em {(acumulado > 0 ? "+" : "")}{Moeda(acumulado)} em {ultimo.Rotulo}: ")
             .Append(acumulado > 0 ? "no período, entrou mais do que saiu no consumo (você juntou)."
                : acumulado < 0 ? "no período, o consumo passou da receita (você gastou do que tinha)."
                : "no período, a receita e o consumo empataram.");
        var semValorMeses = serie.Count - comValor.Count;
        if (semValorMeses > 0) s.Append($" {Plural.De(semValorMeses, "mês", "meses")} sem lançamento.");
        return s.ToString();
    }

    /// <summary>Descrição do anel: os ativos e o peso de cada natureza, e onde está registrado cada um.</summary>
    public static string DescreverAnel(IReadOnlyList<FatiaDoAnel> interno, IReadOnlyList<FatiaDoAnel> externo,
        decimal totalDoAnel, decimal ativosDoRetrato, decimal dividas, int itensSemValor, int itensNoExteriorSemValor)
    {
        // O percentual de cada fatia é sobre o total do anel, a soma das fatias positivas;
        // as negativas ficam fora do anel e entram só no texto.
        var negativas = interno.Where(f => f.Valor < 0).ToList();
        // Zero-valued natures aren't drawn in the ring and are named here instead.
        var semValor = interno.Where(f => f.Valor == 0).Select(f => f.Rotulo).ToList();
        // With no positive total the description lists negatives and unknown items but no
        // percentages, which avoids a division by zero.
        if (totalDoAnel <= 0)
        {
            var semTamanho = new StringBuilder("Composição do patrimônio: nenhum ativo com valor positivo — o anel fica vazio de propósito (ausência não é zero).");
            foreach (var f in negativas) semTamanho.Append($" {f.Rotulo}: {Moeda(f.Valor)} (negativa).");
            if (itensSemValor > 0) semTamanho.Append($" {itensSemValor} item(ns) sem valor conhecido.");
            return semTamanho.ToString();
        }
        var s = new StringBuilder("Composição dos ativos (" + Moeda(totalDoAnel) + "): ");
        s.Append(string.Join(" · ", interno.Where(f => f.Valor > 0).Select(f => $"{f.Rotulo} {Pct(f.Valor / totalDoAnel)} ({Moeda(f.Valor)})")));
        // The ring total covers positive slices only, so when it differs from the snapshot's asset
        // total the gap is explained in the text.
        if (ativosDoRetrato != totalDoAnel) s.Append($"; o total dos ativos do retrato é {Moeda(ativosDoRetrato)}, e a diferença está nas naturezas negativas");
        foreach (var f in negativas) s.Append($"; {f.Rotulo}: {Moeda(f.Valor)} (negativa — fora do anel, que só desenha o que soma)");
        if (semValor.Count > 0) s.Append("; sem valor no anel: " + string.Join(", ", semValor));
        s.Append(". Onde está registrado: ");
        // The outer ring percentages are taken over the same ring total as the inner ones.
        s.Append(string.Join(" · ", externo.Select(f => $"{f.Rotulo} {Pct(f.Valor / totalDoAnel)} ({Moeda(f.Valor)})")));
        s.Append('.');
        if (itensNoExteriorSemValor > 0) s.Append($" {itensNoExteriorSemValor} item(ns) no exterior sem valor conhecido (fora do anel).");
        if (itensSemValor > 0) s.Append($" {itensSemValor} item(ns) sem valor conhecido no total.");
        if (dividas != 0) s.Append($" Dívidas: {Moeda(dividas)} (fora do anel; o líquido está acima).");
        // como o país de cada ativo é decidido, só em texto
        s.Append(' ').Append(LacunaDePais);
        return s.ToString();
    }

    /// <summary>
    /// A missing value prints as an em dash, which keeps "no data" apart from 0,00 in the tables.
    /// </summary>
    private static string NumeroDaSoma(decimal? v) =>
        v is { } valor ? valor.ToString("N2", Br) : "—";

    /// <summary>A tabela em texto: uma linha por registro, colunas separadas por tab.</summary>
    public static string Tabela(IReadOnlyList<string> cabecalho, IEnumerable<IReadOnlyList<string>> linhas)
    {
        // Cells are joined with tabs and rows end in "\n"; a cell that itself holds a tab or
        // newline would shift the columns.
        var t = new StringBuilder(string.Join("\t", cabecalho)).Append('\n');
        foreach (var linha in linhas)
            t.Append(string.Join("\t", linha)).Append('\n');
        return t.ToString();
    }

    /// <summary>Tabela de uma série de um ponto por mês: competência e valor por linha.</summary>
    public static string TabelaDeLinha(IReadOnlyList<PontoDaSerie> serie, string coluna) =>
        Tabela(["competência", coluna], serie.Select(p => (IReadOnlyList<string>)[p.Rotulo, NumeroDaSoma(p.Valor)]));

    /// <summary>Tabela das barras: as séries por mês, mais a sobra acumulada quando há uma.</summary>
    public static string TabelaDeBarras(IReadOnlyList<ParDaSerie> serie)
    {
        var comAcumulado = serie.Any(p => p.Acumulado.HasValue);
        var cab = new List<string> { "competência", "receita", "despesa", "resultado", "saiu (fora do consumo)", "entrou (fora do consumo)" };
        if (comAcumulado) cab.Add("sobra acumulada");
        return Tabela(cab, serie.Select(p =>
        {
            var linha = new List<string> { p.Rotulo, NumeroDaSoma(p.Receita), NumeroDaSoma(p.Despesa),
                NumeroDaSoma(p.Receita.HasValue && p.Despesa.HasValue ? p.Receita.Value - p.Despesa.Value : null),
                NumeroDaSoma(p.ForaQueSaiu), NumeroDaSoma(p.ForaQueEntrou) };
            if (comAcumulado) linha.Add(NumeroDaSoma(p.Acumulado));
            return (IReadOnlyList<string>)linha;
        }));
    }

    /// <summary>Tabela do anel: cada fatia das duas coroas, com valor e percentual.</summary>
    public static string TabelaDoAnel(IReadOnlyList<FatiaDoAnel> interno, IReadOnlyList<FatiaDoAnel> externo, decimal totalDoAnel)
    {
        // The percentage falls back to a dash when the ring total is zero or negative, rather than
        // dividing by it.
        string Pct(decimal v) => totalDoAnel <= 0 ? "—" : Graficos.Pct(v / totalDoAnel);
        return Tabela(["anel", "fatia", "valor", "%"],
            interno.Select(f => (IReadOnlyList<string>)["natureza", f.Rotulo, NumeroDaSoma(f.Valor), Pct(f.Valor)])
                .Concat(externo.Select(f => (IReadOnlyList<string>)["onde está registrado", f.Rotulo, NumeroDaSoma(f.Valor), Pct(f.Valor)])));
    }

    /// <summary>
    /// A linha pequena sem eixo: a área, o traço e o ponto do último valor. O dia sem valor
    /// abre um vão, não vira zero.
    /// </summary>
    public static DesenhoDoGrafico LinhaCurta(IReadOnlyList<PontoDaSerie> serie, string legenda,
        double largura = LarguraDaLinhaCurta, double altura = AlturaDaLinhaCurta)
    {
        var tracos = new List<TracoDoGrafico>();
        var valores = serie.Where(p => p.Valor.HasValue).Select(p => p.Valor!.Value).ToList();
        // Fewer than two measured days draw nothing, because a sparkline needs a trend.
        if (valores.Count < 2) return new(largura, altura, tracos);

        var min = valores.Min();
        var max = valores.Max();
        double X(int i) => serie.Count > 1 ? 3 + i * (largura - 6) / (serie.Count - 1) : largura / 2;
        // A flat series is drawn along the middle, since max − min would be zero; 3 px of padding
        // is kept on every side.
        double Y(decimal v) => max == min ? altura / 2 : 3 + (double)((max - v) / (max - min)) * (altura - 6);
        // O chão da área, três pixels acima da borda de baixo.
        var chao = altura - 3;

        var areas = new StringBuilder();
        var pontos = new List<(double X, double Y)>();

        void Fecha()
        {
            if (pontos.Count > 1)
            {
                areas.Append("M ").Append(Px(pontos[0].X)).Append(',').Append(Px(chao));
                foreach (var p in pontos) areas.Append(" L ").Append(Px(p.X)).Append(',').Append(Px(p.Y));
                areas.Append(" L ").Append(Px(pontos[^1].X)).Append(',').Append(Px(chao)).Append(" Z ");
                // The line for each run is added as the run closes, so a gap splits it exactly
                // where the area splits.
                tracos.Add(new TracoDoGrafico("linha", string.Join(" ", pontos.Select(p => Px(p.X) + "," + Px(p.Y))), Graficos.CorLinha));
            }
            pontos.Clear();
        }
        for (var i = 0; i < serie.Count; i++)
            if (serie[i].Valor is { } v) pontos.Add((X(i), Y(v))); else Fecha();
        Fecha();
        // The area is inserted at index 0 so it is painted beneath the line segments already
        // added.
        if (areas.Length > 0) tracos.Insert(0, new TracoDoGrafico("area", areas.ToString().TrimEnd(), CorArea));

        // The dot marks the most recent measured day, which may come before the last day of the
        // window.
        for (var i = serie.Count - 1; i >= 0; i--)
            if (serie[i].Valor is { } v)
            {
                var cx = X(i);
                var cy = Y(v);
                tracos.Add(new TracoDoGrafico("caminho", $"M {Px(cx - 2.5)},{Px(cy)} a {Px(2.5)},{Px(2.5)} 0 1,0 {Px(5)},0 a {Px(2.5)},{Px(2.5)} 0 1,0 {Px(-5)},0 z", Graficos.CorLinha));
                break;
            }

        // Um único alvo cobre o desenho inteiro, com a legenda dada.
        tracos.Add(Alvo(0, 0, largura, altura, legenda));

        return new(largura, altura, tracos);
    }

    /// <summary>A descrição em texto da linha pequena: a janela, a variação, o maior e o menor.</summary>
    public static string DescreverLinhaCurta(IReadOnlyList<PontoDaSerie> serie, Func<decimal, string> moeda)
    {
        var valores = serie.Where(p => p.Valor.HasValue).ToList();
        // A date "aaaa-mm-dd" is shown as "dd/mm"; any other label passes through unchanged.
        string Dia(string iso) => iso is { Length: 10 } ? iso[8..] + "/" + iso[5..7] : iso;
        if (valores.Count < 2) return "";
        var primeiro = valores[0];
        var ultimo = valores[^1];
        var maior = valores.MaxBy(p => p.Valor!.Value)!;
        var menor = valores.MinBy(p => p.Valor!.Value)!;
        var variacao = ultimo.Valor!.Value - primeiro.Valor!.Value;
        // When any day lacks a value the window is described from the first measured day;
        // otherwise it is the full span in days, which is the count minus one.
        var janela = valores.Count < serie.Count ? "desde o primeiro lançamento, em " + Dia(primeiro.Rotulo) : $"nos últimos {serie.Count - 1} dias";
        var s = new StringBuilder($"Saldo {janela}: de {moeda(primeiro.Valor!.Value)} a {moeda(ultimo.Valor!.Value)} hoje");
        s.Append(variacao == 0 ? ", sem variação" : variacao > 0 ? " (subiu " + moeda(variacao) + ")" : " (caiu " + moeda(-variacao) + ")");
        // The high and the low are omitted when they are equal.
        if (maior.Valor != menor.Valor)
            s.Append($"; o maior foi {moeda(maior.Valor!.Value)} em {Dia(maior.Rotulo)} e o menor, {moeda(menor.Valor!.Value)} em {Dia(menor.Rotulo)}");
        return s.Append('.').ToString();
    }

    /// <summary>Um retângulo de cantos retos apoiado no chão; vazio quando não tem altura.</summary>
    static string Retangulo(double x, double chao, double largura, double altura)
    {
        // A zero or negative height yields an empty string, so callers can append it
        // unconditionally.
        if (altura <= 0) return "";
        // The chao argument is the bottom edge: the path starts at the top-left corner and goes
        // right, down, left.
        return $"M {Px(x)},{Px(chao - altura)} h {Px(largura)} v {Px(altura)} h {Px(-largura)} z ";
    }

    /// <summary>
    /// As barras de composição: uma para os ativos e outra para as dívidas, as duas na mesma
    /// escala, para que se comparem.
    /// </summary>
    public static DesenhoDoGrafico BarraDeComposicao(IReadOnlyList<FatiaDoAnel> ativos, decimal totalAtivos,
        IReadOnlyList<FatiaDoAnel> dividas, decimal totalDividas, double largura = 720)
    {
        var tracos = new List<TracoDoGrafico>();
        var altura = AlturaDaBarraDeComposicao;
        if (totalAtivos <= 0 && totalDividas <= 0) return new(largura, altura, tracos);

        // Both bars share the larger of the two totals as full width, so debts at half the assets
        // fill half as much track.
        var escala = Math.Max(totalAtivos, totalDividas);
        var util = largura - 2;

        void Linha(double y, string rotulo, decimal total, IReadOnlyList<FatiaDoAnel> fatias, string doQue)
        {
            tracos.Add(new TracoDoGrafico("texto", $"0,{Px(y)}", Graficos.CorTexto,
                total > 0 ? rotulo + " · " + CompactoPorExtenso(total) : rotulo + " · nenhuma registrada"));
            var barra = y + 20;
            // The grey track spans the full width even when the total is zero, which shows the
            // empty side as an empty bar.
            tracos.Add(new TracoDoGrafico("caminho", Retangulo(0, barra + AlturaDaFaixa, util, AlturaDaFaixa), CorDoTrilho));
            if (total <= 0) return;
            double x = 0;
            foreach (var f in fatias.Where(f => f.Valor > 0))
            {
                // Each segment's width comes from the shared scale. The percentage in its tooltip
                // is taken over its own side's total instead.
                var larg = (double)(f.Valor / escala) * util;
                if (larg <= 0) continue;
                var legenda = f.Rotulo + " · " + Pct(f.Valor / total) + " " + doQue + " · " + Moeda(f.Valor);
                // Segments lose 2 px for a visible gap between neighbours but stay at least 1 px
                // wide; x still advances by the full width.
                tracos.Add(new TracoDoGrafico("caminho", Retangulo(x, barra + AlturaDaFaixa, Math.Max(1, larg - 2), AlturaDaFaixa), f.Cor, f.Rotulo, legenda));
                x += larg;
            }
        }
        Linha(0, "Ativos", totalAtivos, ativos, "dos ativos");
        // The debt row begins 46 px down, so both rows (label, then bar 20 px below) fit in the 92
        // px height.
        Linha(46, "Dívidas", totalDividas, dividas, "das dívidas");
        return new(largura, altura, tracos);
    }

    /// <summary>Descrição da barra de composição: ativo por ativo, e as dívidas.</summary>
    /// <param name="foraDaBarra">As naturezas que ficam fora da barra por não ter valor positivo.</param>
    public static string DescreverBarraDeComposicao(IReadOnlyList<FatiaDoAnel> ativos, decimal totalAtivos,
        IReadOnlyList<FatiaDoAnel> dividas, decimal totalDividas, IReadOnlyList<string>? foraDaBarra = null)
    {
        // With nothing on either side the description is empty, matching the empty drawing.
        if (totalAtivos <= 0 && totalDividas <= 0) return "";
        var s = new StringBuilder();
        if (totalAtivos > 0)
            s.Append($"Ativos de {Moeda(totalAtivos)}: ").Append(string.Join(", ", ativos.Where(f => f.Valor > 0).Select(f => $"{f.Rotulo} {Pct(f.Valor / totalAtivos)} ({Moeda(f.Valor)})"))).Append('.');
        else
            s.Append("Nenhum ativo com valor.");
        if (totalDividas > 0)
        {
            s.Append($" Dívidas de {Moeda(totalDividas)}");
            // A proporção só tem sentido quando há ativo.
            if (totalAtivos > 0) s.Append($", o equivalente a {Pct(totalDividas / totalAtivos)} dos ativos");
            // Debt items list value only, without a share, unlike the assets.
            s.Append(": ").Append(string.Join(", ", dividas.Where(f => f.Valor > 0).Select(f => f.Rotulo + " " + Moeda(f.Valor)))).Append('.');
        }
        else s.Append(" Nenhuma dívida registrada.");
        if (foraDaBarra is { Count: > 0 })
            s.Append(" Fica fora da barra, por não ter valor positivo: ")
             .Append(string.Join(", ", foraDaBarra)).Append('.');
        return s.ToString();
    }

    /// <summary>Tabela da barra de composição: cada natureza de cada lado, com valor e percentual.</summary>
    public static string TabelaDaBarraDeComposicao(IReadOnlyList<FatiaDoAnel> ativos, decimal totalAtivos,
        IReadOnlyList<FatiaDoAnel> dividas, decimal totalDividas) =>
        Tabela(["lado", "natureza", "valor", "%"],
            ativos.Where(f => f.Valor > 0).Select(f => (IReadOnlyList<string>)["ativos", f.Rotulo, NumeroDaSoma(f.Valor), totalAtivos > 0 ? Pct(f.Valor / totalAtivos) : "—"])
                .Concat(dividas.Where(f => f.Valor > 0).Select(f => (IReadOnlyList<string>)["dívidas", f.Rotulo, NumeroDaSoma(f.Valor), totalDividas > 0 ? Pct(f.Valor / totalDividas) : "—"])));
}

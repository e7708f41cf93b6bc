using System.Globalization;
using System.Text;
using BRABELIX.Data.Services;

namespace BRABELIX.App.Services;

/// <summary>
/// A matemática de fazer desenho: o diagrama de fluxo (Sankey) e os gráficos de linhas por
/// categoria. São funções puras que devolvem formas e textos para tela e relatório.
/// </summary>
public static class GraficosDoFluxo
{
    public const string CorDoTotal = "#64748B";
    public const string CorResgate = "#0284C7";
    public const string CorDoQueJaTinha = "#B45309";
    public const string CorOutros = "#94A3B8";
    public const string CorGuardado = "#4F46E5";
    public const string CorSobrou = "#0D9488";

    public const double VaoEntreNos = 8;
    public const double AlturaDoRotulo = 32;
    /// <summary>A espessura fixa de um nó.</summary>
    public const double EspessuraDoNo = 14;
    /// <summary>O piso da altura do Sankey: os nós têm altura mínima legível e empilham, então não dá para esmagar.</summary>
    public const double AlturaMinimaDoSankey = 300;
    public const int MaximoDeLinhas = 5;

    private static string Px(double v) => Graficos.Px(v);
    private static string Moeda(decimal v) => v.ToString("C2", Br);

    /// <summary>
    /// A zero or negative total gives a dash instead of a division by zero.
    /// </summary>
    private static string Parte(decimal v, decimal total) => total > 0m ? (v / total).ToString("P1", Br) : "—";

    /// <summary>Encurta um nome maior que o que cabe no rótulo, com a reticência: o nome inteiro vai na dica do nó.</summary>
    private static string Encurtar(string nome, int letras) => nome.Length <= letras ? nome : nome[..Math.Max(1, letras - 1)].TrimEnd() + "…";

    #region O diagrama de fluxo

    /// <summary>
    /// A cor de um nó do diagrama. Cada tipo de nó tem a sua cor fixa; uma despesa fica de fora e pega a paleta
    /// própria (<see cref="CoresDaDespesa"/>) pela posição entre as despesas.
    /// </summary>
    public static string CorDoNo(NoDoFluxo no, int posicaoNaDespesa) => no.Tipo switch
    {
        TipoDoNoDoFluxo.Receita => "#16A34A",
        TipoDoNoDoFluxo.Movimento => "#0F766E",
        TipoDoNoDoFluxo.Resgate => CorResgate,
        TipoDoNoDoFluxo.DoQueJaTinha => CorDoQueJaTinha,
        TipoDoNoDoFluxo.Outros => CorOutros,
        TipoDoNoDoFluxo.Guardado => CorGuardado,
        TipoDoNoDoFluxo.DoOrcamentoDaMeta => "#D97706",
        TipoDoNoDoFluxo.Sobrou => CorSobrou,
        _ => CoresDaDespesa[posicaoNaDespesa % CoresDaDespesa.Length],
    };

    /// <summary>As cores dos nós de um lado, na ordem em que vêm.</summary>
    public static IReadOnlyList<string> CoresDoLado(IReadOnlyList<NoDoFluxo> nos)
    {
        var lista = new List<string>();
        var gasto = 0;
        foreach (var n in nos)
        {
            // Only Gasto nodes advance the palette index, so the first expense always gets the
            // first expense colour whatever node comes before it.
            lista.Add(CorDoNo(n, n.Tipo == TipoDoNoDoFluxo.Gasto ? gasto++ : 0));
        }

        return lista;
    }

    /// <summary>
    /// Quanto vale um número do diagrama: o valor com a parte do total, ou só a parte quando os valores estão escondidos.
    /// </summary>
    public static string ValorDoNo(decimal valor, decimal total, bool esconderValores) =>
        esconderValores ? Parte(valor, total) : Moeda(valor) + " (" + Parte(valor, total) + ")";

    /// <summary>
    /// O desenho do fluxo (Sankey): as entradas à esquerda, o total no meio e as saídas à direita, com faixas curvas
    /// ligando cada nó ao total. Cada nó tem pelo menos a altura do rótulo e os nós de cada lado empilham com um vão.
    /// Cada nó e cada faixa levam o número na dica.
    /// </summary>
    public static DesenhoDoGrafico Sankey(IReadOnlyList<NoDoFluxo> entradas, IReadOnlyList<NoDoFluxo> saidas, decimal total, bool esconderValores,
        double largura = 960)
    {
        // Uma faixa curva entre dois trechos verticais, com os pontos de controle no meio do caminho.
        static string Faixa(double x1, double a1, double b1, double x2, double a2, double b2)
        {
            var meio = (x1 + x2) / 2;
            return $"M {Px(x1)},{Px(a1)} C {Px(meio)},{Px(a1)} {Px(meio)},{Px(a2)} {Px(x2)},{Px(a2)} L {Px(x2)},{Px(b2)} C {Px(meio)},{Px(b2)} {Px(meio)},{Px(b1)} {Px(x1)},{Px(b1)} Z";
        }

        // A mesma cor dos nós, translúcida.
        static string Translucida(string cor) => "#66" + cor.TrimStart('#');

        largura = Math.Max(largura, 640);
        var tracos = new List<TracoDoGrafico>();
        // With no total or an empty side there is nothing to scale, so the result has height 0 and
        // no shapes.
        if (total <= 0m || entradas.Count == 0 || saidas.Count == 0)
        {
            return new DesenhoDoGrafico(largura, 0, tracos);
        }

        // A altura cresce com a quantidade de nós, para nada se esmagar.
        var maximoDeNos = Math.Max(entradas.Count, saidas.Count);
        // Height grows with the tallest side: 30 top margin, 12 bottom, and each node takes label
        // height plus gap, plus 140 spare. With 8 nodes on one side that is 42 + 8 × 40 + 140 =
        // 502, above the 300 floor.
        var altura = Math.Max(AlturaMinimaDoSankey, 30 + 12 + maximoDeNos * (AlturaDoRotulo + VaoEntreNos) + 140);
        var disponivel = altura - 30 - 12;
        var larguraCanal = Math.Min(260, largura * 0.27);
        var esquerdaDoNo = larguraCanal;
        var esquerdaDaSaida = largura - larguraCanal - EspessuraDoNo;
        var centro = (largura - EspessuraDoNo) / 2; // A coluna do meio: o total.
        // The character budget assumes about 6.4 pixels per character in the side channel. With a
        // 960 width the channel is 259.2, giving 38 characters.
        var letras = (int)((larguraCanal - 10) / 6.4);
        var coresDaEntrada = CoresDoLado(entradas);
        var coresDaSaida = CoresDoLado(saidas);

        // O fator de escala encolhe até a pilha mais alta caber, com teto de 200 ajustes.
        var kk = disponivel / (double)total;
        for (var aj = 0; aj < 200 && Math.Max(AlturaDaPilha(entradas, kk), AlturaDaPilha(saidas, kk)) > disponivel; aj++)
        {
            kk *= 0.97;
        }

        // A pilha de um lado: cada nó tem pelo menos a altura do rótulo e os nós empilham com o vão.
        (double Topo, double Altura, double Meio)[] Coluna(IReadOnlyList<NoDoFluxo> nos)
        {
            var topo = 30 + (disponivel - AlturaDaPilha(nos, kk)) / 2;
            var col = new (double Topo, double Altura, double Meio)[nos.Count];
            for (var i = 0; i < nos.Count; i++)
            {
                // The bar is at least 1 pixel so a tiny value stays visible. When the label is
                // taller, the bar is centred inside the label-height slot, and Meio is the slot's
                // centre, where the label is placed.
                var fh = Math.Max(1, (double)nos[i].Valor * kk);
                var cab = Math.Max(fh, AlturaDoRotulo);
                col[i] = (topo + (cab - fh) / 2, fh, topo + cab / 2);
                topo += cab + VaoEntreNos;
            }

            return col;
        }

        // Os nós de um lado, cada um com o nome e o valor ao lado.
        void DesenharNos(IReadOnlyList<NoDoFluxo> nos, (double Topo, double Altura, double Meio)[] col, IReadOnlyList<string> cores, double x, bool esquerda)
        {
            for (var i = 0; i < nos.Count; i++)
            {
                var descricao = ValorDoNo(nos[i].Valor, total, esconderValores);
                tracos.Add(new TracoDoGrafico("caminho", Retangulo(x, col[i].Topo, EspessuraDoNo, col[i].Altura), cores[i], null,
                    nos[i].Nome + ": " + descricao));
                var topoDoRotulo = col[i].Meio - 15;
                var rotulo = Encurtar(nos[i].Nome, letras);
                // On the left the label is pushed back by an estimated 6.2 pixels per character of
                // the longer line, and clamped at 0 so it never starts outside the drawing.
                var xDoRotulo = esquerda ? Math.Max(0, x - 6 - Math.Max(rotulo.Length, descricao.Length) * 6.2) : x + EspessuraDoNo + 6;
                tracos.Add(new TracoDoGrafico("texto", Px(xDoRotulo) + "," + Px(topoDoRotulo), CorDoTotal, rotulo));
                tracos.Add(new TracoDoGrafico("texto", Px(xDoRotulo) + "," + Px(topoDoRotulo + EspessuraDoNo), cores[i] == CorOutros ? CorDoTotal : cores[i], descricao));
            }
        }

        var col1 = Coluna(entradas);
        var col2 = Coluna(saidas);
        // The middle column uses the real scaled total with no label floor, so band ends stacked
        // on it add up to the total only when each side's values sum to it.
        var alturaDoTotal = (double)total * kk;
        var topoDoTotal = 30 + (altura - 30 - 12 - alturaDoTotal) / 2;
        var topoAtual = topoDoTotal;
        for (var i = 0; i < entradas.Count; i++)
        {
            // Band thickness is the unfloored value times the factor, while the node bar has a
            // 1-pixel floor, so a very small flow can be thinner than its node.
            var fh = (double)entradas[i].Valor * kk;
            tracos.Add(new TracoDoGrafico("caminho",
                Faixa(esquerdaDoNo + EspessuraDoNo, col1[i].Topo, col1[i].Topo + fh, centro, topoAtual, topoAtual + fh), Translucida(coresDaEntrada[i]), null,
                entradas[i].Nome + " → total: " + ValorDoNo(entradas[i].Valor, total, esconderValores)));
            topoAtual += fh;
        }

        topoAtual = topoDoTotal;
        for (var i = 0; i < saidas.Count; i++)
        {
            var fh = (double)saidas[i].Valor * kk;
            tracos.Add(new TracoDoGrafico("caminho",
                Faixa(centro + EspessuraDoNo, topoAtual, topoAtual + fh, esquerdaDaSaida, col2[i].Topo, col2[i].Topo + fh), Translucida(coresDaSaida[i]), null,
                "total → " + saidas[i].Nome + ": " + ValorDoNo(saidas[i].Valor, total, esconderValores)));
            topoAtual += fh;
        }

        // As faixas pintadas primeiro ficam por baixo das colunas e do total.
        DesenharNos(entradas, col1, coresDaEntrada, esquerdaDoNo, true);
        DesenharNos(saidas, col2, coresDaSaida, esquerdaDaSaida, false);
        // O total entre os dois lados, cortado ao meio pelos fluxos.
        tracos.Add(new TracoDoGrafico("caminho", Retangulo(centro, topoDoTotal, EspessuraDoNo, alturaDoTotal), CorDoTotal, null,
            "Total do período: " + (esconderValores ? "100%" : Moeda(total))));
        tracos.Add(new TracoDoGrafico("texto", Px(Math.Max(0, esquerdaDoNo - 90)) + ",4", CorDoTotal, "De onde veio"));
        tracos.Add(new TracoDoGrafico("texto", Px(centro - 40) + ",4", CorDoTotal, esconderValores ? "Total" : "Total " + Moeda(total)));
        tracos.Add(new TracoDoGrafico("texto", Px(esquerdaDaSaida) + ",4", CorDoTotal, "Para onde foi"));
        return new DesenhoDoGrafico(largura, altura, tracos);
    }

    /// <summary>A altura que uma pilha pediria no fator dado: o vão entre os nós mais a altura de cada um, nunca menor que a do rótulo.</summary>
    internal static double AlturaDaPilha(IReadOnlyList<NoDoFluxo> nos, double kk)
    {
        var t = (nos.Count - 1) * VaoEntreNos;
        foreach (var n in nos)
        {
            t += Math.Max(Math.Max(1, (double)n.Valor * kk), AlturaDoRotulo);
        }

        return t;
    }

    /// <summary>Um caminho retangular, começando e acabando no mesmo ponto.</summary>
    internal static string Retangulo(double x, double y, double w, double h) => $"M {Px(x)},{Px(y)} h {Px(w)} v {Px(h)} h {Px(-w)} z";

    /// <summary>
    /// A descrição do diagrama em frase, para ler sem ver: nos dois lados, o que é, em quanto e a parte do total.
    /// Ausência não é zero: sem nada no período, a frase avisa que não houve dinheiro.
    /// </summary>
    public static string DescreverSankey(FluxoDoDinheiro f, IReadOnlyList<NoDoFluxo> saidas, bool esconderValores)
    {
        string Juntar(IEnumerable<NoDoFluxo> nos) =>
            string.Join(" · ", nos.Select((n) => n.Nome + " " + ValorDoNo(n.Valor, f.Total, esconderValores)));

        var bq = f.De == f.Ate ? MesCurtoDe(f.De) : "de " + MesCurtoDe(f.De) + " a " + MesCurtoDe(f.Ate);
        if (!f.TemDado)
        {
            return "De onde veio e para onde foi, " + bq + ": nenhum dinheiro andou no período (ausência não é zero).";
        }

        var s = new StringBuilder("De onde veio e para onde foi, " + bq + ": ");
        s.Append(esconderValores ? "os valores estão escondidos; cada parte é do total do período. " : "andaram " + Moeda(f.Total) + ". ");
        s.Append("Veio de: ").Append(Juntar(f.Entradas)).Append(". Foi para: ").Append(Juntar(saidas)).Append('.');
        if (!esconderValores)
        {
            // Only a positive surplus gets an explicit "+"; a negative one already carries its
            // sign from the currency format.
            s.Append($" A sobra do período, receita menos despesa, foi {(f.Sobra > 0m ? "+" : "")}{Moeda(f.Sobra)}.");
        }

        // Money that came in without a category is mentioned only when values are shown, because
        // it has no share in the drawing.
        if (f.EntradaSemCategoria != 0m && !esconderValores)
        {
            s.Append($" {Moeda(f.EntradaSemCategoria)} entraram sem categoria e não estão no desenho: não são receita até você dizer o que são.");
        }

        return s.ToString();
    }

    public static string TabelaDoSankey(FluxoDoDinheiro f, IReadOnlyList<NoDoFluxo> saidas) => Graficos.Tabela(
        new[] { "lado", "de onde ou para onde", "valor", "% do total" },
        f.Entradas.Select((n) => (IReadOnlyList<string>)new[] { "veio de", n.Nome, n.Valor.ToString("N2", Br), Parte(n.Valor, f.Total) })
            .Concat(saidas.Select((n) => (IReadOnlyList<string>)new[] { "foi para", n.Nome, n.Valor.ToString("N2", Br), Parte(n.Valor, f.Total) })));

    private static string MesCurtoDe(string competencia) => Graficos.MesCurto(competencia);

    #endregion

    #region O gráfico de linhas, uma linha por categoria

    /// <summary>
    /// O gráfico de linhas: uma linha por categoria (até cinco, com o vazio abrindo um trecho: ausência não é zero),
    /// fluindo da esquerda para a direita no tempo. Escala única com o zero embaixo, os rótulos dos meses, a legenda
    /// com as cores das linhas e um alvo por mês com a dica.
    /// </summary>
    public static DesenhoDoGrafico Linhas(IReadOnlyList<string> competencias, IReadOnlyList<SerieDaCategoria> series,
        double largura = 720, double altura = 280)
    {
        largura = Graficos.LarguraNecessaria(competencias.Count, largura);
        var tracos = new List<TracoDoGrafico>();
        var valores = series.SelectMany(s => s.Meses).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        // With no recorded value, or a maximum of 0 or less, there is no scale to build, so only
        // the empty canvas is returned.
        if (series.Count == 0 || valores.Count == 0 || valores.Max() <= 0m)
        {
            return new DesenhoDoGrafico(largura, altura, tracos);
        }

        var escala = Graficos.Escala(0, valores.Max());
        var alto = escala.Item1 + escala.Item2 * escala.Item3;
        var inicioDoEixo = altura - 22;
        var util = largura - 80 - 16;
        var altoUtil = inicioDoEixo - 28;
        // A single month is placed in the middle of the plot area, which also avoids dividing by
        // zero.
        double Ponto(int i) => competencias.Count <= 1 ? 80 + util / 2 : 80 + i * util / (competencias.Count - 1);
        // This maps the scale's top to y=28 and its base to the axis. Escala is read as (start,
        // step, count), so the top is start + step × count.
        double Altura(decimal v) => 28 + (double)((alto - v) / (alto - escala.Item1)) * altoUtil;

        Graficos.Grade(tracos, escala, Altura, largura, 16);

        // Cada trecho contínuo vira uma polilinha; o que não tem gravação não aparece na linha (ausência não é zero).
        void Fecha(ref (List<(double, double)> trecho, string cor) a)
        {
            // This widens the single point by 3 pixels on each side.
            if (a.trecho.Count == 1) // Um único ponto não forma linha: um traço horizontal curto no valor dele.
            {
                a.trecho = new List<(double, double)> { (a.trecho[0].Item1 - 3, a.trecho[0].Item2), (a.trecho[0].Item1 + 3, a.trecho[0].Item2) };
            }

            if (a.trecho.Count > 0)
            {
                tracos.Add(new TracoDoGrafico("linha", string.Join(" ", a.trecho.Select(p => Px(p.Item1) + "," + Px(p.Item2))), a.cor));
            }

            // Clearing empties the trecho in place for the next run of months, including the list
            // created for a single point.
            a.trecho.Clear();
        }

        // Series beyond MaximoDeLinhas are not drawn, and the colour index c is always below 5,
        // the size of CoresDasLinhas.
        for (var c = 0; c < series.Count && c < MaximoDeLinhas; c++)
        {
            var linha = (trecho: new List<(double, double)>(), cor: CoresDasLinhas[c]);
            for (var i = 0; i < competencias.Count; i++)
            {
                // Each series' Meses is indexed by month position, so it needs at least as many
                // entries as there are competências.
                if (series[c].Meses[i] is { } v)
                {
                    linha.trecho.Add((Ponto(i), Altura(v)));
                }
                else
                {
                    Fecha(ref linha);
                }
            }

            Fecha(ref linha);
        }

        Graficos.RotulosDosMeses(tracos, competencias, Ponto, competencias.Count <= 1 ? util : util / (competencias.Count - 1), largura, altura);

        // Uma marca de legenda para cada categoria, com o nome encurtado, e um alvo por mês com a dica.
        var xd = 80d;
        for (var i = 0; i < series.Count && i < MaximoDeLinhas; i++)
        {
            var nome = Encurtar(series[i].Nome, 22);
            tracos.Add(new TracoDoGrafico("marca", Px(xd) + ",2", CoresDasLinhas[i], nome));
            // The next legend mark starts after an estimated 6.5 pixels per character plus 24 for
            // the swatch and gap.
            xd += 24 + nome.Length * 6.5;
        }

        var larguraDoMes = competencias.Count <= 1 ? util : util / (competencias.Count - 1);
        for (var i = 0; i < competencias.Count; i++)
        {
            // The target covers half a month to each side of the point, clamped to the plot's left
            // edge and the drawing width.
            var ae = Math.Max(80 - larguraDoMes / 2, Ponto(i) - larguraDoMes / 2);
            var dc = Math.Min(largura, Ponto(i) + larguraDoMes / 2);
            tracos.Add(Graficos.Alvo(ae, 28, dc - ae, inicioDoEixo - 28, DicaDoMes(competencias[i], series, i)));
        }

        return new DesenhoDoGrafico(largura, altura, tracos);
    }

    /// <summary>
    /// A dica do ponto de um mês do gráfico de linhas: o mês e, para cada categoria que o graficou (as cinco primeiras,
    /// como os marcadores coloridos), o valor ou "sem lançamento". Estática e pura para ser testada.
    /// </summary>
    public static string DicaDoMes(string competencia, IReadOnlyList<SerieDaCategoria> series, int i)
    {
        var b = new StringBuilder(Graficos.MesCurto(competencia));
        // When no series, including those beyond the fifth, has a value this month, the tip is
        // shortened to a single notice.
        if (series.All(s => !s.Meses[i].HasValue))
        {
            return b.Append(" · sem lançamento").ToString();
        }

        // This lists 5 series, matching MaximoDeLinhas, so the tip names only the lines that are
        // drawn.
        foreach (var s in series.Take(5))
        {
            b.Append(" · ").Append(s.Nome).Append(' ').Append(s.Meses[i] is { } v ? Moeda(v) : "sem lançamento");
        }

        return b.ToString();
    }

    public static string DescreverLinhas(IReadOnlyList<string> competencias, IReadOnlyList<SerieDaCategoria> series)
    {
        if (competencias.Count == 0)
        {
            return "Evolução por categoria: sem competência no período.";
        }

        var bq = "de " + Graficos.MesCurto(competencias[0]) + " a " + Graficos.MesCurto(competencias[^1]);
        if (series.Count == 0)
        {
            return "Evolução por categoria, " + bq + ": nenhuma categoria com gasto para mostrar.";
        }

        var partes = series.Take(5).Select(s =>
        {
            var subiu = s.Subida > 0m ? "subiu " + Moeda(s.Subida) + " por mês" : s.Subida < 0m ? "desceu " + Moeda(-s.Subida) + " por mês" : "ficou igual";
            return $"{s.Nome}: {Moeda(s.Total)} no período, {subiu}";
        });
        return "Evolução por categoria, " + bq + " (a subida compara a média dos 3 últimos meses com a dos 3 primeiros): "
               + string.Join(" · ", partes) + ".";
    }

    public static string TabelaDasLinhas(IReadOnlyList<string> competencias, IReadOnlyList<SerieDaCategoria> series)
    {
        var cab = new List<string> { "competência" };
        cab.AddRange(series.Take(5).Select(s => s.Nome));

        // There is one row per competência. The column i is taken from each series' Meses, so
        // every series must cover all months.
        return Graficos.Tabela(cab, competencias.Select((k, i) =>
        {
            var l = new List<string> { k };
            l.AddRange(series.Take(5).Select(s => s.Meses[i] is { } v ? v.ToString("N2", Br) : "—"));
            return (IReadOnlyList<string>)l;
        }));
    }

    #endregion

    private static readonly CultureInfo Br = new("pt-BR");

    // As cores dos nós da despesa, na ordem em que as despesas vêm.
    private static readonly string[] CoresDaDespesa =
        { "#DC2626", "#3070C0", "#D97706", "#7A3B96", "#0284C7", "#B45309", "#0F766E", "#4F46E5", "#94A3B8" };

    /// <summary>As cores das linhas do gráfico, as mesmas dos marcadores na legenda: até cinco categorias.</summary>
    public static readonly IReadOnlyList<string> CoresDasLinhas = new[] { "#3070C0", "#DC2626", "#D97706", "#7A3B96", "#0D9488" };
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BRABELIX.App.Services;

/// <summary>
/// Uma linha do uso do orçamento: o teto de uma categoria, quanto ela gastou e o percentual do
/// teto que foi usado.
/// </summary>
/// <param name="Categoria">O nome da categoria, como aparece na ponta da linha.</param>
public sealed record UsoDaCategoria(string Categoria, decimal Gasto, decimal Teto, decimal Percentual);

/// <summary>
/// Um mês do imposto a pagar: quanto já saiu para a Receita, numa cor só, e quanto vai sair, noutra.
/// </summary>
public sealed record MesDoImposto(int Mes, decimal Pago, decimal APagar);

/// <summary>
/// Os gráficos: o uso do teto de cada categoria do orçamento, e quanto já saiu e quanto
/// vai sair de imposto a pagar em cada mês do ano. Cada gráfico tem o desenho, a descrição em
/// palavras e a tabela com os mesmos números. Nada aqui abre o banco ou chama a rede: é tudo dado
/// que chega pronto.
/// </summary>
public static class GraficosDeUsoEImposto
{
    /// <summary>
    /// Currency and numbers use Brazilian formatting (R$, comma decimals), while coordinates in Px
    /// use the invariant culture so the path keeps dots.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br =
        new System.Globalization.CultureInfo("pt-BR");

    /// <summary>
    /// As cores das faixas do uso do teto: dentro, perto e além do teto.
    /// </summary>
    public const string CorDentro = "#16A34A";
    public const string CorPerto = "#B45309";
    public const string CorPassou = "#DC2626";

    /// <summary>Altura de cada linha do gráfico do orçamento, para a foto do Revisor calcular a dela.</summary>
    public const double AlturaDaLinhaDeUso = 28;

    private const double LarguraDoNome = 190;
    private const double LarguraDoValor = 230;
    private const double EspessuraDaBarra = 12;

    /// <summary>As cores do gráfico de barras do ano: o que já foi pago e o que ainda vai sair.</summary>
    public const string CorPago = "#16A34A";
    public const string CorAPagar = "#DC2626";

    private const double TopoDoAno = 24;
    private const double BarraDoAno = 26;

    /// <summary>Um número de coordenada, com no máximo uma casa decimal e ponto como separador.</summary>
    private static string Px(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    private static string Moeda(decimal v) => v.ToString("C2", Br);

    /// <summary>
    /// The text is rounded to whole percent while the colour and band use the exact value. So 100.4
    /// reads "100%" but is coloured and labelled "passou do teto".
    /// </summary>
    private static string Pct(decimal p) => p.ToString("0", Br) + "%";

    /// <summary>A cor de uma categoria pelo percentual usado do teto, vermelho quando passou do teto.</summary>
    static string CorDoUso(decimal percentual) =>
        percentual > 100 ? GraficosDeUsoEImposto.CorPassou :
        percentual > 80 ? GraficosDeUsoEImposto.CorPerto : GraficosDeUsoEImposto.CorDentro;

    /// <summary>
    /// A faixa do uso do teto em palavras, para o título, a descrição e a tabela do gráfico dizerem
    /// o mesmo que a cor diz na imagem.
    /// </summary>
    static string FaixaDoUso(decimal percentual) =>
        percentual > 100 ? "passou do teto" : percentual > 80 ? "perto do teto" : "dentro do teto";

    /// <summary>
    /// Um retângulo como caminho SVG, no sistema de coordenadas do gráfico; vazio quando não tem
    /// largura ou altura.
    /// </summary>
    private static string Retangulo(double x, double y, double w, double h) =>
        w <= 0 || h <= 0 ? "" : $"M {Px(x)},{Px(y)} h {Px(w)} v {Px(h)} h {Px(-w)} z";

    /// <summary>
    /// A área transparente de uma marca do gráfico, com a legenda que descreve o que está nela.
    /// </summary>
    static TracoDoGrafico Alvo(double x, double y, double w, double h, string legenda) =>
        new("alvo", $"{Px(x)},{Px(y)},{Px(System.Math.Max(1, w))},{Px(System.Math.Max(1, h))}",
            "#00000000", null, legenda);

    /// <summary>Encurta o nome de uma categoria para ele caber na ponta da linha, com reticências.</summary>
    private static string Encurtar(string nome, int letras)
    {
        if (nome.Length <= letras)
            return nome;
        // Keeps letras − 1 characters plus the ellipsis, so the result never exceeds letras. With
        // 28, a long name becomes 27 characters and "…". letras must be at least 1.
        return nome[..(letras - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// O gráfico do uso do teto do orçamento, na ordem dos itens: uma faixa cinza até o teto e, por
    /// cima, a barra até onde a categoria chegou, no máximo até o teto, na cor da faixa
    /// (<see cref="CorDentro"/>, <see cref="CorPerto"/> ou <see cref="CorPassou"/>).
    /// </summary>
    /// <remarks>
    /// A escala de cada linha é o próprio teto: o percentual usado vai de 0 a 100, e o que passa
    /// disso aparece no valor escrito na ponta, em vermelho.
    /// </remarks>
    public static DesenhoDoGrafico BarrasDeUso(IReadOnlyList<UsoDaCategoria> itens, double largura = 720)
    {
        // Widths under 420 are raised to 420, so the name and value columns always leave room for
        // a bar.
        largura = System.Math.Max(largura, 420);
        var caminho = new List<TracoDoGrafico>();
        // With no items the drawing keeps its width but has zero height and no marks.
        if (itens.Count == 0)
            return new DesenhoDoGrafico(largura, 0, caminho);

        // Each category takes a 28-unit row, plus 4 so the last bar is not clipped. Three
        // categories give 3 × 28 + 4 = 88.
        var altura = itens.Count * GraficosDeUsoEImposto.AlturaDaLinhaDeUso + 4;
        var doNome = LarguraDoNome;
        // The bar track is what remains after the name and value columns, never less than 80. With
        // the default 720 it is 720 − 190 − 230 = 300.
        var ate = System.Math.Max(80, largura - LarguraDoNome - LarguraDoValor);

        for (var i = 0; i < itens.Count; i++)
        {
            var u = itens[i];
            var y = i * GraficosDeUsoEImposto.AlturaDaLinhaDeUso;
            var barra = y + 8;
            caminho.Add(new TracoDoGrafico("texto", "0," + Px(y + 6), "#64748B", Encurtar(u.Categoria, 28), null));

            // A faixa cinza, do começo até o teto.
            caminho.Add(new TracoDoGrafico("caminho",
                Retangulo(doNome, barra, ate, EspessuraDaBarra), "#EEF2F7", null, null));

            // A barra do que a categoria usou, na cor da faixa, no máximo até o teto.
            var preenchido = (double)System.Math.Min(100, System.Math.Max(0, u.Percentual)) / 100 * ate;
            var descricao = $"{u.Categoria} · {Moeda(u.Gasto)} de {Moeda(u.Teto)} · {Pct(u.Percentual)} usado, {FaixaDoUso(u.Percentual)}";
            // A positive percentage always gets at least 2 units of bar, so 0.1% still shows. Zero
            // or negative draws no coloured bar, only the grey track.
            if (preenchido > 0)
                caminho.Add(new TracoDoGrafico("caminho",
                    Retangulo(doNome, barra, System.Math.Max(2, preenchido), EspessuraDaBarra),
                    CorDoUso(u.Percentual), u.Categoria, descricao));

            // O gasto, o teto e o percentual, escritos na ponta da linha.
            caminho.Add(new TracoDoGrafico("texto",
                Px(doNome + ate + 10) + "," + Px(y + 6),
                u.Percentual > 100 ? GraficosDeUsoEImposto.CorPassou : "#64748B",
                $"{Moeda(u.Gasto)} de {Moeda(u.Teto)} · {Pct(u.Percentual)}", null));
            // The hover area spans the whole row, name and value included, not just the bar.
            caminho.Add(Alvo(0, y, largura, GraficosDeUsoEImposto.AlturaDaLinhaDeUso, descricao));
        }

        return new DesenhoDoGrafico(largura, altura, caminho);
    }

    /// <summary>
    /// A descrição de <see cref="BarrasDeUso"/>, como se ouve o que está na tela do orçamento:
    /// quantas categorias estão perto do teto ou passaram dele, e em quanto cada uma.
    /// </summary>
    public static string DescreverBarrasDeUso(string mes, IReadOnlyList<UsoDaCategoria> itens)
    {
        if (itens.Count == 0)
            return "";
        var passou = itens.Count(u => u.Percentual > 100);
        // These limits match FaixaDoUso: above 80 and up to and including 100 is "perto". Above
        // 100 counts only in passou, so no category is counted twice.
        var perto = itens.Count(u => u.Percentual > 80 && u.Percentual <= 100);

        var frase = new StringBuilder("Uso do orçamento de " + mes + ", por categoria com teto: " +
                                      Plural.De(itens.Count, "categoria", "categorias"));
        if (passou > 0)
            frase.Append($", {Plural.De(passou, "passou do teto", "passaram do teto")}");
        if (perto > 0)
            frase.Append($", {perto} perto do teto");
        frase.Append(". ");
        frase.Append(string.Join("; ", itens.Select(u =>
            $"{u.Categoria}: {Moeda(u.Gasto)} de {Moeda(u.Teto)}, " +
            $"{Pct(u.Percentual)} usado, {FaixaDoUso(u.Percentual)}")));
        return frase.Append('.').ToString();
    }

    /// <summary>
    /// O uso do orçamento em tabela: uma linha por categoria, com o gasto, o teto e o percentual
    /// usado, na mesma ordem do gráfico.
    /// </summary>
    public static string TabelaDeUso(IReadOnlyList<UsoDaCategoria> itens) =>
        Graficos.Tabela(["categoria", "gasto", "teto", "% usado"],
            itens.Select(u => (IReadOnlyList<string>)new[] {
                u.Categoria, u.Gasto.ToString("N2", Br), u.Teto.ToString("N2", Br), u.Percentual.ToString("0", Br) }));

    /// <summary>
    /// Indexed by month − 1; callers only reach it with months already limited to 1–12.
    /// </summary>
    private static readonly string[] Meses =
        ["jan", "fev", "mar", "abr", "mai", "jun", "jul", "ago", "set", "out", "nov", "dez"];

    /// <summary>
    /// As barras do imposto a pagar de cada mês do ano: o que já foi pago (verde) e, em cima dele, o
    /// que ainda vai sair (vermelho), sem valor em negativo.
    /// </summary>
    /// <remarks>
    /// Meses sem valores ficam sem barra, mas com o rótulo e a legenda "sem DARF".
    /// </remarks>
    public static DesenhoDoGrafico BarrasDoAno(int ano, IReadOnlyList<MesDoImposto> meses,
        double largura = 720, double altura = 220, IReadOnlyCollection<int>? abaixoDoMinimo = null)
    {
        largura = System.Math.Max(largura, 420);
        var caminho = new List<TracoDoGrafico>();
        // Months outside 1–12 are dropped. If a month appears more than once, the last entry wins.
        var meio = meses
            .Where(m => m.Mes is >= 1 and <= 12)
            .GroupBy(m => m.Mes)
            .ToDictionary(g => g.Key, g => g.Last());

        // Negative parts count as zero, so the largest stacked total sets the scale.
        var maior = meio.Values.Select(m => System.Math.Max(0m, m.Pago) + System.Math.Max(0m, m.APagar)).DefaultIfEmpty(0m).Max();
        // When every month is zero or negative, the drawing keeps its size but has no grid, labels
        // or legend.
        if (maior <= 0)
            return new DesenhoDoGrafico(largura, altura, caminho);

        var escala = Graficos.Escala(0, maior);
        // Bars are scaled to the top grid line, which is at least maior, so the tallest bar may
        // stop below the top.
        var alto = escala.Minimo + escala.Passo * escala.Marcas;
        const double esquerda = 80;
        const double direita = 12;
        var chao = altura - 22;
        var util = chao - TopoDoAno;
        // Maps a value to a vertical position: zero lands on chao and alto lands on TopoDoAno.
        // With altura 220, chao is 198 and util is 174, so half of alto sits at 111.
        double N(decimal no) => chao - (double)(no / alto) * util;
        var rotuloDaEscala = Graficos.RotuloDaEscala(alto, escala.Passo);

        for (var i = 0; i <= escala.Marcas; i++)
        {
            var no = escala.Minimo + escala.Passo * i;
            caminho.Add(new TracoDoGrafico("grade",
                $"{Px(esquerda)},{Px(N(no))} {Px(largura - direita)},{Px(N(no))}", "#CBD5E1", null, null));
            caminho.Add(new TracoDoGrafico("texto", "0," + Px(N(no) - 8), "#64748B", rotuloDaEscala(no), null));
        }

        // Twelve equal slots across the plot. At 720 each is (720 − 92) / 12 ≈ 52.3, and the bar
        // is min(26, 31.4) = 26 wide.
        var espaco = (largura - esquerda - direita) / 12;
        var largPago = System.Math.Min(BarraDoAno, espaco * 0.6);
        var rotuloPago = new StringBuilder();
        var rotuloAPagar = new StringBuilder();
        for (var mes = 1; mes <= 12; mes++)
        {
            // Centres the bar inside its month slot.
            var x = esquerda + (mes - 1) * espaco + (espaco - largPago) / 2;
            // Barras na cor de cada parte (pago em verde, a recolher em vermelho), com a base na
            // linha zero; valores negativos contam como zero.
            var valorDescricao = $"{Meses[mes - 1]}/{ano} · sem DARF";
            if (meio.TryGetValue(mes, out var valores))
            {
                var pago = (double)(System.Math.Max(0m, valores.Pago) / alto) * util;
                var aPagar = (double)(System.Math.Max(0m, valores.APagar) / alto) * util;
                if (pago > 0)
                    rotuloPago.Append(Retangulo(x, chao - pago, largPago, pago)).Append(' ');
                if (aPagar > 0)
                    rotuloAPagar.Append(Retangulo(x, chao - pago - aPagar, largPago, aPagar)).Append(' ');
                valorDescricao = $"{Meses[mes - 1]}/{ano} · pago {Moeda(valores.Pago)} · a recolher {Moeda(valores.APagar)}";
                // The below-minimum note replaces the values only when both parts are exactly zero
                // and the month is in abaixoDoMinimo. A month with no entry keeps "sem DARF".
                if (valores.Pago == 0 && valores.APagar == 0 && abaixoDoMinimo is not null && abaixoDoMinimo.Contains(mes))
                    valorDescricao = $"{Meses[mes - 1]}/{ano} · abaixo do mínimo de R$ 10,00: soma ao próximo DARF do mesmo código";
            }

            caminho.Add(new TracoDoGrafico("texto",
                Px(esquerda + (mes - 1) * espaco + espaco / 2 - 10) + "," + Px(altura - 22 + 4),
                "#64748B", Meses[mes - 1], null));
            // A área transparente do mês inteiro, do topo ao chão, com a descrição dele.
            caminho.Add(Alvo(esquerda + (mes - 1) * espaco, TopoDoAno, espaco, chao - TopoDoAno, valorDescricao));
        }

        caminho.Add(new TracoDoGrafico("linha", $"{Px(esquerda)},{Px(chao)} {Px(largura - direita)},{Px(chao)}", "#CBD5E1", null, null));
        // All months of one colour go into a single path. TrimEnd drops the trailing separator,
        // and the path is empty when no month has that part.
        caminho.Add(new TracoDoGrafico("caminho", rotuloPago.ToString().TrimEnd(), GraficosDeUsoEImposto.CorPago, null, null));
        caminho.Add(new TracoDoGrafico("caminho", rotuloAPagar.ToString().TrimEnd(), GraficosDeUsoEImposto.CorAPagar, null, null));
        caminho.Add(new TracoDoGrafico("marca", Px(largura - direita - 170) + ",2", GraficosDeUsoEImposto.CorPago, "pago", null));
        caminho.Add(new TracoDoGrafico("marca", Px(largura - direita - 100) + ",2", GraficosDeUsoEImposto.CorAPagar, "a recolher", null));
        return new DesenhoDoGrafico(largura, altura, caminho);
    }

    /// <summary>
    /// A descrição de <see cref="BarrasDoAno"/>, mês a mês, em palavras, e em quanto o ano terminou.
    /// </summary>
    public static string DescreverBarrasDoAno(int ano, IReadOnlyList<MesDoImposto> meses,
        decimal totalPago, decimal totalAPagar, IReadOnlyCollection<int>? abaixoDoMinimo = null)
    {
        var meio = meses
            .Where(m => m.Mes is >= 1 and <= 12)
            .OrderBy(m => m.Mes)
            .ToList();
        if (meio.Count == 0)
            return "";

        // These are the months shown as below the minimum. They are left out of the "com DARF"
        // count and the per-month list.
        var pequenos = meio
            .Where(m => m.Pago == 0 && m.APagar == 0 && abaixoDoMinimo is not null && abaixoDoMinimo.Contains(m.Mes))
            .Select(m => m.Mes)
            .ToList();
        var meio2 = meio.Where(m => !pequenos.Contains(m.Mes)).ToList();
        var frase = new StringBuilder($"O imposto de cada mês de {ano}: " +
            $"{Plural.De(meio2.Count, "mês", "meses")} com DARF");
        if (pequenos.Count > 0)
            frase.Append($" e {Plural.De(pequenos.Count, "mês", "meses")} abaixo do mínimo de R$ 10,00 " +
                         $"({string.Join(", ", pequenos.Select(m => Meses[m - 1]))}), " +
                         "que soma ao próximo DARF do mesmo código");
        // The totals come from the caller as given; they are not summed from meses.
        frase.Append($"; pago {Moeda(totalPago)}, a recolher {Moeda(totalAPagar)}; ");
        if (meio2.Count > 0)
        {
            // Ties go to the earliest month, since the list is already in month order.
            var maior = meio2.MaxBy(m => m.Pago + m.APagar)!;
            frase.Append($"o maior mês é {Meses[maior.Mes - 1]}, com {Moeda(maior.Pago + maior.APagar)}. ");
            frase.Append(string.Join("; ", meio2.Select(m =>
                $"{Meses[m.Mes - 1]}: pago {Moeda(m.Pago)}, a recolher {Moeda(m.APagar)}")));
        }

        // When no month has a DARF, the sentence ends in "; ". This trims it so the text closes
        // with a single period.
        return frase.ToString().TrimEnd(' ', ';') + ".";
    }

    /// <summary>
    /// O imposto do ano em tabela: uma linha por mês, em ordem, com o que foi pago e o que ainda
    /// vai sair.
    /// </summary>
    public static string TabelaDoAno(int ano, IReadOnlyList<MesDoImposto> meses) =>
        Graficos.Tabela(["mês", "pago", "a recolher"],
            meses.Where(m => m.Mes is >= 1 and <= 12)
                 .OrderBy(m => m.Mes)
                 .Select(m => (IReadOnlyList<string>)new[] { $"{m.Mes:00}/{ano}", m.Pago.ToString("N2", Br), m.APagar.ToString("N2", Br) }));
}

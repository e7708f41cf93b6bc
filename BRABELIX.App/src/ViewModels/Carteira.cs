using System.Globalization;
using BRABELIX.App.Services;
using BRABELIX.App.Views;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>Uma linha do demonstrativo da carteira, já no vocabulário de tela.</summary>
public sealed record LinhaCarteiraVM(LinhaCarteira L)
{
    private const string Traco = "—";
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Null values (no quote, so no market value or result) show as a dash instead of zero, so a
    /// missing number is not read as a real 0,00.
    /// </summary>
    private static string N(decimal? v) =>
        v is null ? Traco : v.Value.ToString("N2", Br);

    public string Ticker => L.Ativo.Ticker;
    public string Classe => L.Ativo.Classe;
    public string QuantidadeFmt => L.Posicao.Quantidade.ToString("N0", Br);
    public string PmFmt => L.Posicao.PrecoMedio.ToString("N2", Br);
    public string CustoFmt => L.Posicao.CustoTotal.ToString("N2", Br);
    public string CotacaoFmt => L.Cotacao is null ? Traco : L.Cotacao.Valor.ToString("N2", Br);
    public string ValorMercadoFmt => N(L.ValorMercado);
    public string ResultadoFmt => N(L.Resultado);
    public bool TemCotacao => L.Cotacao is not null;
    /// <summary>
    /// Null result matches neither pattern, so a line without a quote is neither negative nor
    /// positive and gets no colour.
    /// </summary>
    public bool ResultadoNegativo => L.Resultado is < 0;
    public bool ResultadoPositivo => L.Resultado is > 0;

    // O sinal vai junto do valor (não numa coluna à parte): uma alta que a tela mostra só em cor é,
    // para o leitor de telas, o mesmo número de uma perda.
    /// <summary>O resultado com o sinal da aritmética: "+R$ 302.520,00".</summary>
    public string ResultadoSinalFmt => GraficosCarteira.ComSinal(L.Resultado);

    /// <summary>O resultado como fração do custo, com sinal: "+2,3%" ou "−2,3%" — a mesma conta das
    /// barras de resultado (<see cref="GraficosCarteira.SobreOCusto"/>).</summary>
    public string PercentualDoResultadoFmt
        => GraficosCarteira.PercentualComSinal(GraficosCarteira.SobreOCusto(L.Resultado, L.Posicao.CustoTotal), 1);

    /// <summary>"cotação da gravação" quando o número informado à mão traz esse carimbo.</summary>
    private bool CotacaoDaGravacao => L.Cotacao?.Carimbo == "cotação da gravação";

    /// <summary>O carimbo inteiro, em linguagem de tela.</summary>
    public string CarimboCotacaoDetalhe
        => L.Cotacao is null ? CarimboCotacao : $"{L.Cotacao.Fonte} · pregão de {DataDoDominio.ParaTela(L.Cotacao.Data)} · {L.Cotacao.Carimbo}";

    /// <summary>O carimbo de onde veio a cotação — origem e data, em linguagem de tela.</summary>
    public string CarimboCotacao
    {
        get
        {
            // An alert outranks every quote state: the quote text is replaced by the instruction
            // to record the missing purchases.
            if (!string.IsNullOrEmpty(L.Alerta))
                return "faltam compras antes destas vendas: registre a posição de 31/12 em Investimentos › Operações (compra/venda) — a declaração não trouxe a quantidade — ou importe as notas de corretagem";
            if (L.Cotacao is null)
                return "sem cotação — clique em Atualizar, ou informe à mão";
            // Manual quotes show the date with their origin; "cotação da gravação" is
            // distinguished by the stamp text itself, so any other stamp reads as "informada à
            // mão".
            if (L.Cotacao.Fonte == "manual")
                return (CotacaoDaGravacao ? "cotação da gravação" : "informada à mão") + " · " + DataDoDominio.ParaTela(L.Cotacao.Data);
            return "pregão de " + DataDoDominio.ParaTela(L.Cotacao.Data);
        }
    }

    // A linha lida por inteiro: a fila de teclado do DataGrid passa por cada célula.
    public string NomeAcessivel =>
        $"{Ticker}, {QuantidadeFmt} unidades, valores em reais: preço médio {PmFmt}, custo {CustoFmt}, " +
        $"cotação {CotacaoFmt}, valor de mercado {ValorMercadoFmt}, resultado {ResultadoFmt}"
        + (L.Resultado is null ? "" : ", " + PercentualDoResultadoFmt + " sobre o custo");

    /// <summary>O percentual já formatado, preenchido por quem monta a linha; "—" quando não vem.</summary>
    public string PercentualFmt { get; init; } = Traco;

    /// <summary>A observação já formatada, preenchida por quem monta a linha.</summary>
    public string ObservacaoFmt { get; init; } = "";
}

/// <summary>Linha de grupo do DataGrid da carteira: a faixa de cada classe mostra, na própria linha,
/// quantos ativos há, o custo, o valor de mercado e o peso na carteira.</summary>
public sealed record CabecalhoDeClasseVM(GrupoDaCarteira G)
{
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// The group key is a slug; the screen shows its label.
    /// </summary>
    public string Classe => RotuloDoSlug.De(G.Classe);

    /// <summary>O resumo numérico da faixa: número de ativos, custo e valor de mercado em reais
    /// e o peso na carteira.</summary>
    public string Resumo =>
        $"{Plural.De(G.Ativos, "ativo", "ativos")} · custo {G.Custo.ToString("N2", Br)} · valor de mercado {G.Mercado?.ToString("N2", Br) ?? "—"}"
        + (G.Percentual is { } pct ? " · " + pct.ToString("N1", Br) + " % da carteira" : "");

    /// <summary>A mesma faixa inteira como leitura corrida, para quem lê a fila por teclado.</summary>
    public string NomeAcessivel
        => $"{Classe}: {Resumo}";
}

/// <summary>Uma fatia da repartição da carteira em reais, com a dica de rótulo, percentual e valor.</summary>
public sealed record FatiaDaLegendaVM(FatiaDaCarteira F)
{
    private static readonly CultureInfo Br = new("pt-BR");

    public string Rotulo => F.Rotulo;
    public string Cor => F.Cor;
    /// <summary>
    /// Legend percentages use one decimal, for example 12.345 becomes "12,3%".
    /// </summary>
    public string PercentualFmt => F.Percentual.ToString("N1", Br) + "%";
    /// <summary>
    /// "C2" with pt-BR renders the value with the real symbol and comma decimals, for example "R$
    /// 1.234,50".
    /// </summary>
    public string Dica => $"{F.Rotulo} · {PercentualFmt} · {F.Valor.ToString("C2", Br)}";
}

/// <summary>Uma linha da legenda do donut da carteira em reais:
/// valor e percentual lado a lado na própria legenda.</summary>
public sealed record ClasseDaLegendaVM(FatiaDaCarteira F)
{
    private static readonly CultureInfo Br = new("pt-BR");

    public string Rotulo => F.Rotulo;
    public string Cor => F.Cor;
    public string ValorFmt => F.Valor.ToString("C2", Br);
    public string PercentualFmt => F.Percentual.ToString("N1", Br) + "%";
    public string NomeAcessivel => $"{F.Rotulo}: {ValorFmt}, {PercentualFmt}";
}

/// <summary>Uma linha da visão em moeda estrangeira da carteira — do ativo, com a
/// cotação na moeda e o PTAX usado.</summary>
public sealed class LinhaExteriorCarteiraVM
{
    public LinhaExteriorCarteiraVM(LinhaExteriorCarteira l) => L = l;

    public LinhaExteriorCarteira L { get; }
    public string Ticker => L.Ticker;
    /// <summary>
    /// Foreign holdings may be fractional, so up to five decimals are kept and trailing zeros
    /// dropped: 2.5 shows "2,5", 3 shows "3".
    /// </summary>
    public string QuantidadeFmt => L.Quantidade.ToString("0.#####", Br);
    public string CustoFmt => L.CustoBrl?.ToString("N2", Br) ?? "—";
    public string PmFmt => L.PrecoMedioBrl?.ToString("N2", Br) ?? "—";
    public string CotacaoFmt => L.CotacaoBrl?.ToString("N2", Br) ?? "—";
    /// <summary>
    /// Currency code is prefixed by hand because "C2" under pt-BR would always print the real
    /// symbol.
    /// </summary>
    public string CotacaoMoedaFmt => L.Preco is { } p ? L.Moeda + " " + p.Cota.ToString("N2", Br) : "—";
    public string MercadoMoedaFmt => L.MercadoMoeda is { } mm ? L.Moeda + " " + mm.ToString("N2", Br) : "—";
    public string ValorMercadoFmt => L.MercadoBrl?.ToString("N2", Br) ?? "—";
    public string ResultadoFmt => L.ResultadoBrl?.ToString("N2", Br) ?? "—";
    public bool ResultadoNegativo => L.ResultadoBrl is < 0;
    public bool ResultadoPositivo => L.ResultadoBrl is > 0;

    /// <summary>O sinal junto do valor (ver <see cref="LinhaCarteiraVM.ResultadoSinalFmt"/>): a mesma
    /// grandeza tem o mesmo aspecto nas duas moedas.</summary>
    public string ResultadoSinalFmt => GraficosCarteira.ComSinal(L.ResultadoBrl);

    /// <summary>O resultado como fração do custo, com sinal ("+4,3%", "−5,1%"), pela mesma conta
    /// das barras de resultado (<see cref="GraficosCarteira.SobreOCusto"/>).</summary>
    public string PercentualDoResultadoFmt
        => GraficosCarteira.PercentualComSinal(GraficosCarteira.SobreOCusto(L.ResultadoBrl, L.CustoBrl), 1);

    /// <summary>O resultado na moeda de origem, com sinal.</summary>
    public string ResultadoMoedaFmt
        => L.ResultadoMoeda is { } m ? L.Moeda + " " + GraficosCarteira.ComSinal(m) : "—";

    public bool ResultadoMoedaPositivo => L.ResultadoMoeda is > 0;
    public bool ResultadoMoedaNegativo => L.ResultadoMoeda is < 0;

    /// <summary>
    /// A recorded gap outranks the price source; with neither a gap nor a price, the source is left
    /// blank. PTAX uses four decimals, as exchange rates carry more precision than prices.
    /// </summary>
    public string Fonte =>
        L.Falta is { } falta ? falta
        : L.Preco is { } p ? $"pregão de {DataDoDominio.ParaTela(p.DataUsada)} · PTAX {L.Ptax.Cota.ToString("N4", Br)}"
        : "";

    // A linha lida por inteiro — ver LinhaCarteiraVM.NomeAcessivel.
    public string NomeAcessivel =>
        $"{Ticker} · {QuantidadeFmt} unidades · em reais: custo {CustoFmt} · valor {ValorMercadoFmt} · resultado {ResultadoFmt} · em {L.Moeda}: valor {MercadoMoedaFmt} · resultado {ResultadoMoedaFmt}";

    /// <summary>
    /// Static field initialised before any instance member runs, so its position at the end of the
    /// class does not matter.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");
}

namespace BRABELIX.Import.B3;

/// <summary>
/// A prévia da importação B3 — as linhas lidas, o que cada uma é, e os erros da leitura.
/// </summary>
public sealed class B3Previa
{
    public required string ArquivoNome { get; init; }
    public required string ArquivoHash { get; init; }
    public required IReadOnlyList<ItemB3> Itens { get; init; }
    /// <summary>Os erros da leitura.</summary>
    public required IReadOnlyList<string> Erros { get; init; }
    public string? De { get; init; }
    public string? Ate { get; init; }

    /// <summary>
    /// Counts by Status describe what was read; the counts below that test Incluir describe what
    /// will be written.
    /// </summary>
    public int Importaveis => Itens.Count(i => i.Status == StatusB3.Importavel);
    public int Duplicatas => Itens.Count(i => i.Status == StatusB3.Duplicata);
    public int Ignorados => Itens.Count(i => i.Status == StatusB3.Ignorado);
    public int ParaGravar => Itens.Count(i => i.Incluir);

    /// <summary>As operacoes que viram ordens da carteira de investimentos.</summary>
    public int Operacoes => Itens.Count(i => i.Incluir && i.Linha.Destino is DestinoB3.Compra or DestinoB3.Venda);

    /// <summary>Os proventos que viram caixa.</summary>
    public int Proventos => Itens.Count(i => i.Incluir && i.Linha.Destino is DestinoB3.Dividendo or DestinoB3.Jcp or DestinoB3.Rendimento);

    /// <summary>
    /// Reasons with the most ignored lines come first.
    /// </summary>
    public IReadOnlyList<(string Motivo, int Qtde)> IgnoradosPorMotivo
        => Itens.Where(i => i.Status == StatusB3.Ignorado).GroupBy(i => i.Motivo)
                  .Select(g => (g.Key, g.Count())).OrderByDescending(x => x.Item2).ToList();

    /// <summary>Os ativos que as importáveis citam — para o aviso de enriquecimento do catálogo.</summary>
    public IReadOnlyList<string> Tickers => Itens.Where(i => i.Incluir).Select(i => i.Linha.Ticker).Distinct().OrderBy(t => t).ToList();

    /// <summary>As criptomoedas que as importáveis citam.</summary>
    public int Cripto => Itens.Count(i => i.Incluir && i.Linha.Destino is DestinoB3.CriptoCompra or DestinoB3.CriptoVenda);

    /// <summary>As aplicações que as importáveis citam — aportes, resgates e posições.</summary>
    public int Aplicacoes => Itens.Count(i => i.Incluir && i.Linha.Destino is
        DestinoB3.AporteAplicacao or DestinoB3.ResgateAplicacao or DestinoB3.PosicaoAplicacao);

    /// <summary>As posições de aplicação a gravar.</summary>
    public int Posicoes => Itens.Count(i => i.Incluir && i.Linha.Destino == DestinoB3.PosicaoAplicacao);

    public int Alugueis => Itens.Count(i => i.Incluir && i.Linha.Destino is DestinoB3.AluguelDoador or DestinoB3.AluguelTomador);

    public bool TemCripto => Itens.Any(i => i.Linha.Destino is DestinoB3.CriptoCompra or DestinoB3.CriptoVenda);

    /// <summary>A conta de custódia das criptomoedas.</summary>
    public string? CustodiaCripto { get; set; }

    /// <summary>
    /// Counts only included lines with destination CustodiaB3.
    /// </summary>
    public int CustodiasB3 => Itens.Count(i => i.Incluir && i.Linha.Destino == DestinoB3.CustodiaB3);

    /// <summary>O CPF lido do arquivo.</summary>
    public string? CpfDaPosicao { get; set; }

    /// <summary>As compras/vendas que ficaram de fora porque o catálogo não dá a classe delas.</summary>
    public int SemClasseConhecida => Itens.Count(i => !i.Incluir && i.Status == StatusB3.Importavel
        && i.Motivo.StartsWith("o BRABELIX não tem a classe", StringComparison.Ordinal));

    /// <summary>
    /// As instituições das operações a gravar — uma por chave de instituição.
    /// </summary>
    public IReadOnlyList<string> InstituicoesDasOperacoes
        => Itens.Where(i => i.Incluir && i.Linha.Destino is DestinoB3.Compra or DestinoB3.Venda
                          && i.Linha.Instituicao.Trim().Length > 0)
                  .GroupBy(i => B3ImportService.ChaveDaInstituicao(i.Linha.Instituicao), StringComparer.Ordinal)
                  .Select(g => g.First().Linha.Instituicao.Trim()).ToList();

    /// <summary>
    /// As vendas sem compra anterior no arquivo.
    /// </summary>
    public int VendasSemCompra => Itens.Count(
        i => i.Incluir && i.Linha.Destino == DestinoB3.Venda && i.Motivo.StartsWith("venda sem compra", StringComparison.Ordinal));
}

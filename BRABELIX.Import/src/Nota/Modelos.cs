// Modelos da leitura das notas de corretagem: um registro por negócio e uma nota com a liquidação
// e os IRRF. O NegocioNota carrega o mercado ("vista", "opcao" ou "exercicio"), o prazo, o tipo
// da opção, o strike e a espécie; os campos opcionais só vêm preenchidos quando a linha da nota
// os informa.
namespace BRABELIX.Import.Nota;

public sealed record NegocioNota(string Cv, string Ticker, decimal Quantidade, decimal Preco,
    decimal Valor, string Mercado = NegocioNota.Vista, string? Prazo = null,
    string? TipoOpcao = null, decimal? Strike = null, string? Especie = null)
{
    /// <summary>
    /// Market values are compared by exact text. Any other value is neither option nor exercise and
    /// is labelled like spot.
    /// </summary>
    public const string Vista = "vista";
    public const string Opcao = "opcao";
    public const string Exercicio = "exercicio";

    /// <summary>
    /// Any side other than "C" counts as a sale, so SomaVendas also takes unrecognized sides.
    /// </summary>
    public bool EhCompra => Cv == "C";
    public string Tipo => EhCompra ? "compra" : "venda";
    public bool EhOpcao => Mercado == Opcao;
    public bool EhExercicio => Mercado == Exercicio;

    // Rótulo para as telas: "PETR4 (opção de compra)", "YDUQ3 (exercício de opção de venda)".
    public string Rotulo => Mercado switch
    {
        Opcao => $"{Ticker} (opção de {(TipoOpcao == "call" ? "compra" : "venda")})",
        Exercicio => $"{Ticker} (exercício de opção de {(TipoOpcao == "call" ? "compra" : "venda")})",
        _ => Ticker,
    };
}

public sealed record NotaCorretagem(string Corretora, string NrNota, string DataPregaoIso,
    string LiquidacaoIso, decimal Liquido, string LiquidoDc,
    IReadOnlyList<NegocioNota> Negocios, IReadOnlyList<string> Erros,
    decimal IrrfOperacoes = 0m, decimal IrrfDayTrade = 0m,
    bool IrrfOperacoesForaDoLiquido = false, bool IrrfDayTradeForaDoLiquido = false)
{
    /// <summary>
    /// This includes withholding reported outside the net amount. Only IrrfNoLiquido affects the
    /// costs.
    /// </summary>
    public decimal Irrf => IrrfOperacoes + IrrfDayTrade;
    public decimal SomaCompras => Negocios.Where(n => n.EhCompra).Sum(n => n.Valor);
    public decimal SomaVendas => Negocios.Where(n => !n.EhCompra).Sum(n => n.Valor);

    // Volume financeiro: soma bruta dos negócios, comprados e vendidos juntos.
    public decimal Volume => SomaCompras + SomaVendas;

    // Soma das vendas menos a das compras (sinalizada).
    public decimal NetNegocios => SomaVendas - SomaCompras;

    // O líquido da nota com o sinal do D/C: negativo quando a conta deve.
    public decimal LiquidoSigned => LiquidoDc == "C" ? Liquido : -Liquido;

    // Custos: o resíduo de conciliação sem a parcela do IRRF descontada no líquido.
    public decimal Custos => ResiduoTotal - IrrfNoLiquido;

    // O IRRF descontado no líquido da nota (o foraDoLiquido não participa); é a parcela do IRRF
    // que cai no resíduo e, por isso, sai dos custos.
    public decimal IrrfNoLiquido =>
        (IrrfOperacoesForaDoLiquido ? decimal.Zero : IrrfOperacoes)
        + (IrrfDayTradeForaDoLiquido ? decimal.Zero : IrrfDayTrade);

    // O resíduo de conciliação: a diferença entre o líquido da nota e o saldo dos negócios,
    // orientada pelo D/C para que custos e retenções apareçam como valor positivo.
    public decimal ResiduoTotal => LiquidoDc == "D"
        ? Math.Abs(LiquidoSigned) - Math.Abs(NetNegocios)
        : Math.Abs(NetNegocios) - Math.Abs(LiquidoSigned);

    // As retenções que pesam no líquido da nota.
    public decimal Retencoes => IrrfNoLiquido;

    // Teto prudente dos custos: cinco milésimos do volume fora das opções e dois centésimos do
    // volume em opções. A banda de custos saudável da nota fica entre zero e esse teto.
    public const decimal BandaCustos = 0.005m;
    public const decimal BandaCustosOpcoes = 0.02m;
    /// <summary>
    /// Options get a wider band. With a volume of 10000, of which 2000 is options, the ceiling is
    /// 0.005 × 8000 + 0.02 × 2000 = 40 + 40 = 80.
    /// </summary>
    public decimal TetoCustos => BandaCustos * (Volume - VolumeOpcoes)
        + BandaCustosOpcoes * VolumeOpcoes;
    public decimal VolumeOpcoes => Negocios.Where(n => n.EhOpcao).Sum(n => n.Valor);

    // A nota fecha quando tem negócios, os custos caem dentro da banda e o cabeçalho deixou data
    // de pregão e número de nota.
    public bool Fecha => Negocios.Count > 0 && Liquido > 0
        && ResiduoTotal >= 0 && Custos >= 0 && Custos <= TetoCustos
        && TemCabecalho;

    // O cabeçalho da nota trouxe número e data do pregão.
    public bool TemCabecalho => NrNota.Length > 0 && DataPregaoIso?.Length == 10;
}

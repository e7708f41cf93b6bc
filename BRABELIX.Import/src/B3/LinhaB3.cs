/*
 * Holds one row read by B3Movimentacao with its chosen destination and, when ignored, the reason;
 * the reader fills the positional values, with Ordem as the sheet row index (header is 0), while
 * the init-only extras keep their defaults of empty text, null or zero unless a caller sets them.
 */
namespace BRABELIX.Import.B3;

/// <summary>
/// Uma movimentação da B3, com o destino decidido.
/// </summary>
public sealed record LinhaB3(
    string DataIso,
    string EntradaSaida,
    string Movimentacao,
    string Produto,
    string Ticker,
    string Instituicao,
    decimal? Quantidade,
    decimal? PrecoUnitario,
    decimal? Valor,
    DestinoB3 Destino,
    string Motivo,
    string IdExterno,
    int Ordem)
{
    public decimal? Custos { get; init; }

    public bool SemDinheiro { get; init; }

    public string TipoDaAplicacao { get; init; } = "";

    public bool EhPrevidencia { get; init; }

    /// <summary>
    /// Not nullable, so 0 means both no withholding and a value never set.
    /// </summary>
    public decimal IrRetido { get; init; }

    public string FimDoAluguel { get; init; } = "";

    public decimal Corretagem { get; init; }

    public decimal? ValorBruto { get; init; }

    public string NotaDoAluguel { get; init; } = "";

    public string LiquidacaoDoAluguel { get; init; } = "";

    public string PlanoDaPrevidencia { get; init; } = "";

    public string RegimeDaPrevidencia { get; init; } = "";

    public string CpfDoParticipante { get; init; } = "";

    public decimal? SaldoInicialDoPlano { get; init; }

    public string InicioDoPeriodo { get; init; } = "";
}

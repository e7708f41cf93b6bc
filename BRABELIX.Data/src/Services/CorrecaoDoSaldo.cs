namespace BRABELIX.Data.Services;

/// <summary>
/// Resultado da correção do <c>SaldoAtual</c> de um Enquadramento pelo
/// <c>IndiceCriterioPosse</c> entre o competente do saldo e agora. Existe para o
/// Painel mostrar o saldo nos DOIS valores — sem correção e corrigido — em vez de um
/// número só.
///
/// <c>Indice</c>/<c>FaltaDesde</c> viram vazios quando a correção não se aplica.
/// </summary>
public sealed record CorrecaoDoSaldo(
    string Indice,
    decimal SaldoSemCorrecao,
    decimal SaldoCorrigido,
    string DeComp,
    string AteComp,
    int Meses,
    string FaltaDesde)
{
    /// <summary>O que a correção acrescentou (SaldoCorrigido − SaldoSemCorrecao). Pode ser zero.</summary>
    public decimal Correcao => SaldoCorrigido - SaldoSemCorrecao;
}

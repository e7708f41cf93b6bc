namespace BRABELIX.App.Services;

/// <summary>Uma conta que aparece duas vezes, uma na declaração e outra no Open Finance.
/// Traz o corte entre as duas, as linhas de cada lado do corte, os saldos, o saldo da
/// instituição e o acerto.</summary>
public sealed record ContasEmDobro(
    long ContaDaDeclaracao, string NomeDaDeclaracao,
    long ContaDoOpenFinance, string NomeDoOpenFinance,
    string Corte, int LinhasDepoisDoCorte, int LinhasAteOCorte,
    decimal SaldoDeAbertura, decimal SaldoDepois, decimal? SaldoDaInstituicao,
    string InformadoEm, decimal Acerto, string Previa);

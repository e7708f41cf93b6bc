/*
 * Builds a list entry for an account or card choice, with its open-action label and screen-reader
 * text.
 */
namespace BRABELIX.App.ViewModels;

public sealed record ContaParaEscolher(
    long Id, string Nome, string Detalhe, string SaldoFmt, bool EhCartao = false)
{
    public string NomeAcessivel => $"{RotuloDoAbrir} {(EhCartao ? "" : "de ")}{Nome}, {Detalhe}, saldo {SaldoFmt}";
    public string RotuloDoAbrir => EhCartao ? "Abrir o cartão" : "Abrir o extrato";
}

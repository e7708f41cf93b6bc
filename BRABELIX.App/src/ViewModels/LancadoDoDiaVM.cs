/*
 * Wraps a LancamentoDoDia as read-only display text and joins that text into an accessible label.
 */
namespace BRABELIX.App.ViewModels;

using System.Globalization;
using BRABELIX.Data.Services;

/// <summary>
/// Um lançamento realizado que já bateu no dia. Leitura, não formulário.
/// </summary>
public sealed record LancadoDoDiaVM(LancamentoDoDia L)
{
    private static readonly CultureInfo Br = new("pt-BR");

    public long Id => L.Id;
    public string Descricao => string.IsNullOrWhiteSpace(L.Descricao) ? "(sem descrição)" : L.Descricao;

    /// <summary>
    /// Two decimals in pt-BR, plus the currency code unless it is BRL in any letter case; 1234.5
    /// USD gives "1.234,50 USD".
    /// </summary>
    public string ValorFmt => L.Valor.ToString("N2", Br)
        + (string.Equals(L.Moeda, "BRL", StringComparison.OrdinalIgnoreCase) ? "" : " " + L.Moeda);

    public string Detalhe => L.EhParcela ? L.Conta + " · parcela do cartão" : L.Conta;
    public bool EhParcela => L.EhParcela;
    public string NomeAcessivel => $"{Descricao} · {Detalhe} · {ValorFmt}";
}

/*
 * Turns one short-seller operation row, a sale or a buyback, into pt-BR date, description, detail
 * and spoken-name strings.
 */
using System.Globalization;

using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

// Uma operação do tomador na lista: venda a descoberto ou recompra.
public sealed record OperacaoDoTomadorVM(OperacaoDoTomadorNaLista L)
{
    static readonly CultureInfo Br = new("pt-BR");
    public long Id => L.Id;
    /// <summary>
    /// Reorders a year-month-day string into day/month/year; anything shorter than ten characters
    /// is shown unchanged.
    /// </summary>
    public string DataFmt => L.Data.Length < 10 ? L.Data : $"{L.Data[8..10]}/{L.Data[5..7]}/{L.Data[..4]}";
    /// <summary>
    /// Any Tipo other than "venda" reads as a buyback.
    /// </summary>
    public string Descricao => $"{(L.Tipo == "venda" ? "venda a descoberto" : "recompra")} de {L.Quantidade.ToString("#,##0", Br)} {L.Ticker} a {L.Preco.ToString("N2", Br)}";
    /// <summary>
    /// The IRRF part is added only when it is nonzero.
    /// </summary>
    public string Detalhe => $"{L.Conta}, custos {L.Custos.ToString("N2", Br)}" + (L.Irrf != 0 ? $", IRRF {L.Irrf.ToString("N2", Br)}" : "");
    public string NomeAcessivel => $"{DataFmt}, {Descricao}, {Detalhe}";
}

using System.Globalization;

using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

// Um contrato de aluguel de ações na lista, do lado doador ou tomador.
public sealed record AluguelNaListaVM(AluguelNaLista L)
{
    static readonly CultureInfo Br = new("pt-BR");
    /// <summary>
    /// Turns an ISO yyyy-mm-dd prefix into dd/mm/yyyy. Strings shorter than 10 characters pass
    /// through as they are.
    /// </summary>
    static string Dia(string iso) => iso.Length < 10 ? iso : $"{iso[8..10]}/{iso[5..7]}/{iso[..4]}";
    public long Id => L.Id;
    public string InicioFmt => Dia(L.Inicio);
    /// <summary>
    /// The quantity is shown with a thousands dot and no decimals, so 1500 becomes "1.500".
    /// </summary>
    public string Descricao => $"{AluguelContrato.NomeDoLado(L.Lado)}, {L.Quantidade.ToString("#,##0", Br)} {L.Ticker}";
    // doador: remuneração, IR retido e líquido. tomador: a taxa paga, os emolumentos e quantas operações
    public string Detalhe => $"{L.Conta}, {(L.Fim is { } fim ? "devolução em " + Dia(fim) : "sem devolução")}" + (L.Lado == "doador"
        ? $", remuneração {L.Bruta.ToString("N2", Br)}, IR retido {L.IrFonte.ToString("N2", Br)}, líquido {L.Liquido.ToString("N2", Br)}"
        : $", taxa paga {L.Taxa.ToString("N2", Br)}, emolumentos {L.Custos.ToString("N2", Br)}, {Plural.De(L.Operacoes, "operação", "operações").ToString()}");
    public string NomeAcessivel => $"início em {InicioFmt}, {Descricao}, {Detalhe}";
}

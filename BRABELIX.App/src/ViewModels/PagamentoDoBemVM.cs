using System.Globalization;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>Um ligado ao bem no drill-down da receita/despesa
/// por-bem. So apresentacao do que ja vem pronto do banco: voltar
/// ao fechamento exige data, descricao e valor na tela.</summary>
public sealed record PagamentoDoBemVM(
    PagamentoDoBem P)
{
    /// <summary>
    /// Fixed pt-BR culture, so amounts render like 1.234,50 regardless of the machine's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    public long LancamentoId => P.LancamentoId;
    public string DataFmt => DataDoDominio.ParaTela(P.Data);
    public string ValorFmt => P.Valor.ToString("N2", Br);
    /// <summary>
    /// Null description becomes empty so the accessible name never shows the word null.
    /// </summary>
    public string Descricao => P.Descricao ?? "";

    /// <summary>
    /// Exactly one of link and unlink is available, chosen by Ligado.
    /// </summary>
    public bool PodeLigar => !P.Ligado;
    public bool PodeDesligar => P.Ligado;

    public string SituacaoFmt => P.Ligado
        ? (P.NoCusto ? "ligado: entra no custo" : "ligado: fora do custo")
        : "pode ser deste bem";

    // Anuncio da tela: o "Desligar" da linha e seu acessivel.
    public string NomeAcessivel =>
        $"{DataFmt} · {Descricao} · {ValorFmt} · {SituacaoFmt}";
}

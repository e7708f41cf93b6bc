using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>Uma opção de mercado para apresentar: o código, o rótulo que
/// aparece no combo e, quando houver, o id.</summary>
public sealed record OpcaoDeMercado(
    string Codigo, string Rotulo, long? Id = null)
{
    /// <summary>
    /// The combo shows the label, not the record's default text.
    /// </summary>
    public override string ToString() => Rotulo;
}

/// <summary>Um termo aberto para apresentar na gaveta de liquidação: o que é,
/// de que data, por quanto e com que conta.</summary>
public sealed record TermoNaListaVM(BRABELIX.Data.Services.TermoNaLista L)
{
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Expects an ISO date prefix: "2024-03-15" becomes "15/03/2024"; anything under ten characters
    /// is returned unchanged.
    /// </summary>
    private static string Dia(string iso) =>
        iso.Length < 10 ? iso : $"{iso[8..10]}/{iso[5..7]}/{iso[..4]}";

    public long Id => L.Id;

    public string LiquidacaoFmt => Dia(L.Liquidacao);
    /// <summary>
    /// With pt-BR, a quantity of 1500 shows as "1.500" and a price of 12.5 as "12,50".
    /// </summary>
    public string Descricao =>
        $"{TermoContrato.NomeDoLado(L.Lado)}, {L.Quantidade.ToString("#,##0", Br)} {L.Ticker} a {L.PrecoTermo.ToString("N2", Br)}";
    /// <summary>
    /// The spot price appears only when present, and IRRF only when non-zero; costs always appear.
    /// </summary>
    public string Detalhe =>
        $"{L.Conta}, contratado em {Dia(L.Contratacao)}" +
        (L.PrecoVista is { } pv ? $", à vista a {pv.ToString("N2", Br)}" : "") +
        $", custos {L.Custos.ToString("N2", Br)}" +
        (L.Irrf != 0 ? $", IRRF {L.Irrf.ToString("N2", Br)}" : "");
    public string MarcaFmt =>
        L.Conjugada ? "operação conjugada: renda fixa, fora da apuração" : "";
    public bool TemMarca => L.Conjugada;

    /// <summary>
    /// The mark is appended only for a conjugated operation, so the spoken name carries no empty
    /// trailing comma.
    /// </summary>
    public string NomeAcessivel =>
        $"liquidação em {LiquidacaoFmt}, {Descricao}, {Detalhe}" +
        (TemMarca ? ", " + MarcaFmt : "");
}

/// <summary>Um resultado de termo apurado como comum, no formato que interessa
/// para conferir o ganho de capital com a nota: data, ticker e o resultado.</summary>
public sealed record ResultadoDeTermoVM(BRABELIX.Data.Services.ResultadoDeTermo R)
{
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Same ISO-to-day/month/year conversion as in TermoNaListaVM; short values pass through.
    /// </summary>
    public string DataFmt =>
        R.Data.Length < 10 ? R.Data
        : $"{R.Data[8..10]}/{R.Data[5..7]}/{R.Data[..4]}";

    public string Ticker => R.Ticker;
    public string ValorFmt => R.Resultado.ToString("N2", Br);
    /// <summary>
    /// The period is added here, so FraseCurta receives the sentence already ending in a period.
    /// </summary>
    public string Frase => R.Frase + ".";

    /// <summary>A frase na forma curta, para a tela.</summary>
    public string FraseCurta => BRABELIX.App.Services.FraseSemNorma.Curta(Frase);

    public string NomeAcessivel =>
        $"{DataFmt}, {Ticker}, operação comum, resultado {ValorFmt}";
}

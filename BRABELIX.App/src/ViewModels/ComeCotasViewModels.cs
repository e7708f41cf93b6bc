/*
 * Formats crypto operations, crypto positions split by custody, and annual come-cotas fund rows
 * for display, always with pt-BR number formatting. CriptoViewModel reads positions and totals
 * from CriptoPosicaoService, stores them in properties with private setters, then raises change
 * notifications. Every formatted property is derived from those stored values, and most branch on
 * how many custody positions exist.
 */
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;

namespace BRABELIX.App.ViewModels;

/// <summary>Linha do histórico de operações de criptomoeda.</summary>
public sealed record OperacaoCriptoLinhaVM(long Id, string Tipo, string Data,
    decimal Quantidade, decimal Preco, decimal Custos, string? Custodia)
{
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");
    /// <summary>
    /// Costs appear only when positive, and a null custody gets an explicit text instead of being
    /// omitted. The quantity mask drops trailing zeros, so 0.50 renders as "0,5".
    /// </summary>
    public string Rotulo => Vocabulario.DataDoDominio.ParaTela(Data) + " · " + Tipo + " · "
        + Quantidade.ToString("0.##################", Br) + " @ " + DinheiroDigitado.FormaDoPreco(Preco)
        + (Custos > 0 ? " (custos " + Custos.ToString("N2", Br) + ")" : "")
        + (Custodia is null ? " · custódia não informada" : " · " + Custodia);
}

/// <summary>Posição da criptomoeda, controlada por custódia.</summary>
public sealed class CriptoViewModel : ViewModelBase
{
    private readonly BRABELIX.Data.Services.CriptoPosicaoService _svc;
    public System.Collections.Generic.IReadOnlyList<BRABELIX.Data.Services.PosicaoCripto> Posicoes { get; private set; } = [];

    public CriptoViewModel(Microsoft.Data.Sqlite.SqliteConnection conn)
        => _svc = new BRABELIX.Data.Services.CriptoPosicaoService(conn);

    public decimal QuantidadeTotal { get; private set; }
    public decimal CustoTotal { get; private set; }
    /// <summary>A posição, SÓ quando há uma única custódia; com mais de uma, preço médio POR custódia.</summary>
    public BRABELIX.Data.Services.PosicaoCripto? Atual => Posicoes.Count == 1 ? Posicoes[0] : null;

    public void Carregar(long criptoAtivoId)
    {
        // The same cutoff string goes to all three queries, so the list and the totals cover the
        // same operations.
        Posicoes = _svc.Posicoes(criptoAtivoId, "9999-12-31");
        QuantidadeTotal = _svc.QuantidadeTotal(criptoAtivoId, "9999-12-31");
        CustoTotal = _svc.CustoTotal(criptoAtivoId, "9999-12-31");
        // The setters raise no events, so this must run after all three assignments or bound views
        // keep stale values.
        Notificar();
    }

    /// <summary>Mais de uma custódia: a soma da quantidade NÃO tem significado econômico e o
    /// preço médio NÃO é uma média entre elas.</summary>
    public bool VariasCustodias => Posicoes.Count > 1;
    public string ResumoCustodias => Posicoes.Count switch
    {
        0 => "sem operações",
        1 => Posicoes[0].Custodia ?? "custódia não informada",
        _ => Posicoes.Count + " custódias — os preços médios NÃO se somam",
    };
    private const string FonteMask = "0.##################";
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");
    /// <summary>
    /// This keeps up to 18 decimals without padding, so 1.2500 shows as "1,25" and 3 shows as "3".
    /// </summary>
    private static string Fonte(decimal v) => v.ToString(FonteMask, Br);

    public string QuantidadeFmt => Posicoes.Count == 0 ? "—" : Fonte(QuantidadeTotal);
    /// <summary>
    /// A single custody shows its own average price with at least two decimals; with several
    /// custodies no combined value is shown.
    /// </summary>
    public string PmFmt => Posicoes.Count switch
    {
        0 => "—",
        1 => Posicoes[0].PrecoMedio.ToString("#,0.00################", Br),
        _ => "— há mais de uma custódia: veja o preço médio de cada uma",
    };
    public string CustoFmt => Posicoes.Count == 0 ? "—" : CustoTotal.ToString("N2", Br);

    private void Notificar()
    {
        // Any new derived property must be added here, or it never refreshes after Carregar.
        foreach (var p in new[] { nameof(QuantidadeFmt), nameof(PmFmt), nameof(CustoFmt),
            nameof(Posicoes), nameof(Atual), nameof(QuantidadeTotal), nameof(CustoTotal),
            nameof(VariasCustodias), nameof(ResumoCustodias) })
            OnPropertyChanged(p);
    }
}

/// <summary>Linha de um fundo no "Come-Cotas anual": nome, prazo, rendimento, imposto e origem.</summary>
public sealed record ComeCotasFundoLinhaVM(ComeCotasDoFundo F)
{
    private static readonly System.Globalization.CultureInfo BrF = new("pt-BR");
    public string Nome => F.Nome;
    /// <summary>
    /// Only the boolean decides the text: true gives "longo" and false gives "curto".
    /// </summary>
    public string PrazoTxt => F.Longo ? "longo" : "curto";
    public string RendimentoFmt => F.Rendimento.ToString("N2", BrF);
    public string ImpostoFmt => F.Imposto.ToString("N2", BrF);
    public string OrigemTxt => F.Origem;
}

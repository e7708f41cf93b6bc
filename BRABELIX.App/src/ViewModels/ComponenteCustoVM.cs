/*
 * Wraps one cost component and the cost policy for display: it turns the stored type code, value
 * and date into pt-BR text, decides whether the item counts toward cost, and reports whether a
 * payment receipt is expected or missing.
 */
using System.Globalization;
using BRABELIX.Data.Domain;

namespace BRABELIX.App.ViewModels;

public sealed partial record ComponenteCustoVM(BemComponente C, PoliticaCusto Politica)
{
    private static readonly CultureInfo Br = new("pt-BR");

    public string Tipo => C.Tipo;

    /// <summary>
    /// Unknown type codes fall through and are shown as stored.
    /// </summary>
    public string TipoFmt => C.Tipo switch
    {
        "entrada" => "Entrada",
        "amortizacao" => "Amortização",
        "juros" => "Juros",
        "seguro" => "Seguro",
        "tarifa" => "Tarifa",
        "multa" => "Multa por atraso",
        "custo_aquisicao" => "Custo de aquisição",
        "parcela" => "Parcela",
        "benfeitoria" => "Benfeitoria",
        "itbi_escritura" => "ITBI e escritura",
        _ => C.Tipo,
    };

    public string Data => C.Data;
    /// <summary>
    /// pt-BR grouping: 1234.5 becomes "1.234,50".
    /// </summary>
    public string ValorFmt => C.Valor.ToString("N2", Br);

    public bool ForaPeloFinanciamentoSemGarantia { get; init; }
    public bool PrecoQueVoltaAContar { get; init; }
    public bool SubstituidoInformativo { get; init; }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so PrecoQueVoltaAContar alone makes the item count;
    /// otherwise neither exclusion flag may be set and the policy must accept the type.
    /// </summary>
    public bool Conta => PrecoQueVoltaAContar || !ForaPeloFinanciamentoSemGarantia
                         && !SubstituidoInformativo && TiposComponenteCusto.Conta(C.Tipo, Politica);
    /// <summary>
    /// The no-guarantee flag is tested before Conta, so its label wins even when Conta is true.
    /// </summary>
    public string ContaFmt => ForaPeloFinanciamentoSemGarantia ? "não conta (sem garantia)" : Conta ? "conta" : "não conta";

    public long? ParcelaId { get; init; }
    public bool TemComprovante { get; init; }
    /// <summary>O item veio de uma parcela paga: pede o comprovante do pagamento.</summary>
    public bool PedeComprovante => ParcelaId is not null;
    public bool PodeAnexarComprovante => PedeComprovante && !TemComprovante;
    public string ComprovanteFmt => PedeComprovante ? (TemComprovante ? "comprovante anexado" : "sem comprovante") : "";
}

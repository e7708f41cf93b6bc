/*
 * Collects a manual IRPFM scenario as text fields, validates and parses them into a CenarioIrpfm,
 * and hands it to IrpfmMotor, keeping the result in Atual and the scenario in _cenario.
 * ApurarManualCommand runs ApurarManual, which reads each field through LerObrigatorio. On the
 * first missing or invalid value it sets MotivoApurar and stops; otherwise it calls Apurar. Every
 * formatted output is computed from Atual and _cenario when read, so Notificar must run after each
 * change for the screen to refresh. With a connection, the constructor fills «De quem» from the
 * espelho's declarants.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Contracts;
using BRABELIX.Data;
using BRABELIX.Data.Domain;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// O Simulador de IRPFM: «e se eu trouxesse R$ 900 mil de investimentos este
/// ano?». O usuário preenche o cenário campo a campo e a apuração sai do motor
/// puro <see cref="IrpfmMotor"/> — ZERO função fiscal além dele: base, alíquota
/// efetiva, imposto mínimo devido, antecipação do art. 6º-A e o resultado do
/// ajuste.
/// O ano-calendário padrão é o da próxima declaração
/// (HojeDaTela.AnoDaProximaDeclaracao); o Simulador mostra um seletor e
/// NENHUM ano fica fixo em código.
/// Campo de imposto já pago VAZIO = nada a descontar, e o resultado avisa que
/// o saldo ainda não desconta o já pago.
/// </summary>
public sealed partial class SimuladorViewModel : ViewModelBase
{
    // Sem UI, conn nula.
    public SimuladorViewModel() : this(null) { }

    private readonly IrpfmMotor _motor = new();
    /// <summary>
    /// Null means no open base: TemBase reads false and the constructor loads no declarants.
    /// </summary>
    private readonly SqliteConnection? _conn;
    private OpcaoDoEspelho? _deQuemEscolhido;
    /// <summary>
    /// The last scenario passed to Apurar. MinimoBrutoFmt, JaDevidoFmt and AbatimentoZerou read its
    /// ImpostoJaPago, taking 0 while it is null.
    /// </summary>
    private CenarioIrpfm? _cenario;
    /// <summary>
    /// Cast straight to M01Dividendo in ApurarManual, with no range check.
    /// </summary>
    private int _dividendoIdx;
    private bool _temExterior;
    /// <summary>
    /// Set on each ApurarManual run that reaches the already-paid step. ResultadoAjusteFmt then
    /// adds a warning to an amount to pay.
    /// </summary>
    private bool _jaPagoEmBranco;

    public const string AvisoDoExterior =
        "O Simulador inclui o exterior (Lei 14.754) e o ajuste anual (DAA) ainda não o inclui: " +
        "com imposto do exterior no ano, os dois mínimos diferem.";

    /// <summary>Lista do «De quem» — vazia sem base aberta; preenchida com os
    /// declarantes do espelho.</summary>
    public ObservableCollection<OpcaoDoEspelho> DeQuem { get; } = new();

    private string _anoTxt = "";
    private string _rendaAmplaTxt = "";
    private string _resultadoTrazer = "";

    /// <summary>Renda bruta anual do cenário (R$).</summary>
    public string RendaBrutaAnualTxt { get; set; } = "";

    public string ValorExcluidoTxt { get; set; } = "";
    public string IrrfDividendoTxt { get; set; } = "";
    public string ValorRuralTxt { get; set; } = "";
    public string ImpostoJaPagoTxt { get; set; } = "";
    public string ImpostoExteriorTxt { get; set; } = "";
    public string DarfDoExteriorPagoTxt { get; private set; } = "";

    /// <summary>
    /// Each list holds the enum member names, in Enum.GetNames order, turned into screen labels by
    /// Rotulo, built once per instance.
    /// </summary>
    public IReadOnlyList<string> TiposExcluido { get; } = Derivar<M01RendimentoExcluido>();
    public IReadOnlyList<string> OpcoesDividendo { get; } = Derivar<M01Dividendo>();

    /// <summary>
    /// hojeIso goes through HojeDaTela.De. The default year is written with invariant-culture
    /// digits, so it has no group separator.
    /// </summary>
    public SimuladorViewModel(SqliteConnection? conn, string? hojeIso = null)
    {
        _conn = conn;
        // O ano padrão é o da PRÓXIMA declaração (HojeDaTela.AnoDaProximaDeclaracao);
        // o seletor do ano continua aberto — NENHUM ano fixo em código.
        AnoTxt = Services.HojeDaTela
            .AnoDaProximaDeclaracao(Services.HojeDaTela.De(hojeIso))
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Without a connection, DeQuem stays empty and nothing is chosen.
        if (conn is null) { return; }
        var svc = new EspelhoDirpfService(conn);
        foreach (var d in svc.Declarantes())
        {
            DeQuem.Add(new OpcaoDoEspelho(d.Id, d.Nome, false));
        }
        // With a base but no declarant, a single option with a null Id stands for the household,
        // so the list is never empty here.
        if (DeQuem.Count == 0)
        {
            DeQuem.Add(new OpcaoDoEspelho(null,
                "A casa (nenhum declarante cadastrado)", false));
        }
        // Com uma só opção no «De quem», ela já nasce escolhida.
        if (DeQuem.Count == 1) { _deQuemEscolhido = DeQuem[0]; }
    }

    /// <summary>Há base aberta para as pessoas do espelho.</summary>
    public bool TemBase => _conn is not null;

    /// <summary>O «De quem» do Simulador: nulo = nada escolhido.</summary>
    public OpcaoDoEspelho? DeQuemEscolhido
    {
        get => _deQuemEscolhido;
        set => SetProperty(ref _deQuemEscolhido, value);
    }

    /// <summary>Ano-calendário das fontes.</summary>
    public string AnoTxt
    {
        get => _anoTxt;
        set => SetProperty(ref _anoTxt, value ?? "");
    }

    /// <summary>Tributação exclusiva (renda ampla) do simulado, em reais.</summary>
    public string RendaAmplaTxt
    {
        get => _rendaAmplaTxt;
        private set => SetProperty(ref _rendaAmplaTxt, value);
    }

    /// <summary>O último resultado de «Trazer do espelho», ou "" se nada foi
    /// trazido.</summary>
    public string ResultadoTrazer
    {
        get => _resultadoTrazer;
        // TemResultadoTrazer is raised only when the text actually changed.
        private set { if (SetProperty(ref _resultadoTrazer, value)) { OnPropertyChanged(nameof(TemResultadoTrazer)); } }
    }

    public bool TemResultadoTrazer => ResultadoTrazer.Length > 0;

    public string AvisoDoExteriorTxt => AvisoDoExterior;

    public RelayCommand TrazerDaBaseCommand => _cmdTrazerDaBase ??= new RelayCommand(TrazerDaBase);
    private RelayCommand? _cmdTrazerDaBase;

    public ResultadoIrpfm? Atual { get; private set; }

    /// <summary>
    /// Atual is set before _cenario, and both are set before Notificar, because the formatted
    /// properties read the pair together.
    /// </summary>
    public void Apurar(CenarioIrpfm c)
    {
        Atual = _motor.Apurar(c);
        _cenario = c;
        Notificar();
    }

    /// <summary>
    /// When Imposto is above zero, the scenario's ImpostoJaPago is added back: Imposto 1.000,00
    /// with 400,00 paid shows 1.400,00. At zero, it recomputes base × aliquota rounded to cents
    /// away from zero, e.g. 1.000.000,00 × 0,05 = 50.000,00.
    /// </summary>
    public string MinimoBrutoFmt => Atual is null ? "—"
        : (Atual.Imposto > 0m
            ? Atual.Imposto + (_cenario?.ImpostoJaPago ?? 0m)
            : Math.Round(Atual.Base * Atual.Aliquota, 2, MidpointRounding.AwayFromZero)).ToString("N2", Br);

    public string JaDevidoFmt => Atual is null ? "—"
        : (_cenario?.ImpostoJaPago ?? 0m).ToString("N2", Br);

    /// <summary>
    /// True when the engine returned zero tax while something was paid. RotuloDoMinimo also needs
    /// Sujeito before it changes the label.
    /// </summary>
    public bool AbatimentoZerou =>
        Atual is { } atual && atual.Imposto == 0m && (_cenario?.ImpostoJaPago ?? 0m) > 0m;

    public string RotuloDoMinimo => AbatimentoZerou && Sujeito
        ? "Imposto mínimo devido (o que abate passou do mínimo: fica em zero)"
        : "Imposto mínimo devido";

    public bool RuralPositivo { get; set; }

    public int TipoExcluidoIdx { get; set; }

    public int DividendoIdx
    {
        get => _dividendoIdx;
        set { if (SetProperty(ref _dividendoIdx, value)) { OnPropertyChanged(nameof(PedeIrrfDividendo)); } }
    }

    public bool PedeIrrfDividendo => _dividendoIdx == 2;

    public bool TemExterior
    {
        get => _temExterior;
        set { if (SetProperty(ref _temExterior, value)) { OnPropertyChanged(nameof(TemExterior)); } }
    }

    public bool TemDarfDoExteriorPagoTxt => DarfDoExteriorPagoTxt.Length > 0;

    public const string TributoDoExterior = "exterior_14754";
    public const string SemDarfDoExterior =
        "Sem DARF do exterior pago no ano.";

    /// <summary>
    /// Passes the year and the people list straight through to ApuracaoExteriorService.
    /// </summary>
    public static decimal DarfDoExteriorPagoNoAno(SqliteConnection conn, int ano,
        IReadOnlyCollection<long?> pessoas) =>
        ApuracaoExteriorService.DarfDoExteriorPagoNoAno(conn, ano, pessoas);

    /// <summary>
    /// Any member name not listed is shown exactly as written.
    /// </summary>
    private static string Rotulo(string membro) => membro switch
    {
        "nenhum" => "nenhum",
        "LCI_LCA" => "LCI/LCA",
        "RRA_exclusivo" => "RRA (tributação exclusiva)",
        "GCAP_nao_bolsa" => "Ganho de capital fora de bolsa",
        "FII_incentivado" => "FII incentivado",
        "nao" => "não",
        "dentro_12pct" => "dentro dos 12%",
        "acima_12pct" => "acima dos 12%",
        "ate_50k_por_PJ" => "até 50 mil por PJ",
        "acima_50k_por_PJ" => "acima de 50 mil por PJ",
        "aplicacao_direta" => "aplicação direta",
        "controlada" => "controlada no exterior",
        _ => membro,
    };

    private static IReadOnlyList<string> Derivar<T>() where T : struct, Enum =>
        Enum.GetNames(typeof(T)).Select(Rotulo).ToList();

    public string? MotivoApurar { get; private set; }

    public RelayCommand ApurarManualCommand => _cmdApurarManualCommand ??= new RelayCommand(ApurarManual);
    private RelayCommand? _cmdApurarManualCommand;

    /// <summary>
    /// MotivoApurar is cleared first, so a successful run leaves no old message. Each early return
    /// calls Notificar so the reason shows, while Atual keeps its previous result.
    /// </summary>
    private void ApurarManual()
    {
        MotivoApurar = null;
        try
        {
            var renda = LerObrigatorio(RendaBrutaAnualTxt, "a renda bruta anual");
            if (renda is null) { Notificar(); return; }

            // «nenhum» needs no value. Any other type requires one.
            var tipoExcluido = (M01RendimentoExcluido)TipoExcluidoIdx;
            decimal valorExcluido = 0m;
            if (tipoExcluido != M01RendimentoExcluido.nenhum)
            {
                var excluido = LerObrigatorio(ValorExcluidoTxt, "o VALOR do rendimento excluído");
                if (excluido is null) { Notificar(); return; }
                valorExcluido = excluido.Value;
            }
            else if (!string.IsNullOrWhiteSpace(ValorExcluidoTxt))
            {
                // A value typed under type «nenhum» is refused, not silently dropped.
                MotivoApurar = "Há um valor de rendimento excluído, mas o tipo está em «nenhum» — " +
                    "escolha o tipo ou limpe o valor.";
                Notificar();
                return;
            }

            var dividendo = (M01Dividendo)DividendoIdx;
            decimal? irrfDividendo = null;
            // ate_50k_por_PJ fixes the IRRF at 0 without reading the field. «nao» leaves it null.
            // Every other option requires the IRRF text.
            if (dividendo == M01Dividendo.ate_50k_por_PJ)
            {
                irrfDividendo = 0m;
            }
            else if (dividendo != M01Dividendo.nao)
            {
                var irrf = LerObrigatorio(IrrfDividendoTxt,
                    "o IRRF retido na distribuição (os 10% do §3º do art. 16-A)");
                if (irrf is null) { Notificar(); return; }
                irrfDividendo = irrf.Value;
            }

            decimal? rural = null;
            // The rural value is read only when the box is checked; otherwise the scenario gets
            // null.
            if (RuralPositivo)
            {
                var valorRural = LerObrigatorio(ValorRuralTxt, "o VALOR do resultado rural positivo");
                if (valorRural is null) { Notificar(); return; }
                rural = valorRural.Value;
            }

            decimal jaPago = 0m;
            // The blank state is recorded before parsing so the result text can warn. A blank
            // field counts as 0.
            _jaPagoEmBranco = string.IsNullOrWhiteSpace(ImpostoJaPagoTxt);
            if (!string.IsNullOrWhiteSpace(ImpostoJaPagoTxt))
            {
                var pago = LerObrigatorio(ImpostoJaPagoTxt, "o imposto já pago no ano");
                if (pago is null) { Notificar(); return; }
                jaPago = pago.Value;
            }
            // When TemExterior is set, the foreign tax is required (0,00 is allowed) and is summed
            // into jaPago: 300,00 paid plus 200,00 abroad gives 500,00.
            if (TemExterior)
            {
                var exterior = LerObrigatorio(ImpostoExteriorTxt,
                    "o imposto pago no ano pela Lei 14.754 (aplicações e empresas controladas no exterior) — " +
                    "se não houve, informe 0,00");
                if (exterior is null) { Notificar(); return; }
                jaPago += exterior.Value;
            }

            // PGBL is fixed at «nao», and exterior becomes aplicacao_direta only when TemExterior
            // is set. The remaining positions get an empty string and nulls.
            Apurar(new CenarioIrpfm(renda.Value, tipoExcluido, valorExcluido, M01Pgbl.nao, dividendo,
                TemExterior ? M01Exterior.aplicacao_direta : M01Exterior.nao, RuralPositivo, "", jaPago,
                null, rural, irrfDividendo, null));
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException becomes a screen message; other exceptions propagate to the
            // command's caller.
            MotivoApurar = ex.Message;
            Notificar();
        }
    }

    /// <summary>
    /// Blank text gives «Informe …». Otherwise DinheiroDigitado.Ler parses it, and a parse failure
    /// or a negative value takes the parser's message or the generic one. Each failure returns null
    /// after setting MotivoApurar, and the caller must then call Notificar.
    /// </summary>
    private decimal? LerObrigatorio(string txt, string oQue)
    {
        if (string.IsNullOrWhiteSpace(txt))
        {
            MotivoApurar = "Informe " + oQue + ".";
            return null;
        }
        var lido = DinheiroDigitado.Ler(txt, false);
        if (!lido.EhOk || lido.Valor < 0m)
        {
            MotivoApurar = lido.Mensagem ?? $"Valor inválido em {oQue}: «{txt}» — negativo não existe aqui.";
            return null;
        }
        return lido.Valor;
    }

    public string BaseFmt => Atual is null ? "—" : Atual.Base.ToString("N2", Br);

    /// <summary>
    /// Aliquota is a fraction. It is multiplied by 100 and shown with four decimals, so 0,05
    /// becomes «5,0000%».
    /// </summary>
    public string AliquotaFmt => Atual is null ? "—" : (Atual.Aliquota * 100m).ToString("N4", Br) + "%";

    public string MinimoFmt => Atual is null ? "—" : Atual.Imposto.ToString("N2", Br);

    public string Antecipacao6AFmt => Atual is null ? "—" : Atual.Antecipacao6A.ToString("N2", Br);
    public string ResultadoAjusteFmt
    {
        get
        {
            if (Atual is null) return "—";
            // A negative result is shown as a positive amount to refund: -1.234,5 becomes
            // «1.234,50 a restituir».
            if (Atual.ResultadoParaAjuste < 0)
            {
                return (-Atual.ResultadoParaAjuste).ToString("N2", Br) +
                    " a restituir (o retido dos dividendos volta)";
            }
            if (Atual.ResultadoParaAjuste > 0)
            {
                // The warning is added only when the already-paid field was blank on the last
                // manual run.
                return Atual.ResultadoParaAjuste.ToString("N2", Br) + " a pagar" +
                    (_jaPagoEmBranco ? ", antes de descontar o imposto já pago no " +
                        "ano — informe-o para ver o saldo" : "");
            }
            return "0,00";
        }
    }

    public string SujeitoTxt => Atual is null ? "—" : Atual.Sujeito ? "Sujeito ao IRPFM"
        : "Não sujeito (até R$ 600 mil no ano)";

    public bool Sujeito => Atual is { Sujeito: true };

    private void Notificar()
    {
        // This list must name every output property; one left out will not refresh on screen after
        // a new result.
        foreach (var nome in new[] { nameof(BaseFmt), nameof(AliquotaFmt), nameof(MinimoFmt),
            nameof(SujeitoTxt), nameof(Sujeito), nameof(MinimoBrutoFmt), nameof(JaDevidoFmt),
            nameof(AbatimentoZerou), nameof(RotuloDoMinimo), nameof(Antecipacao6AFmt),
            nameof(ResultadoAjusteFmt), nameof(MotivoApurar), nameof(TemMotivo) })
        {
            OnPropertyChanged(nome);
        }
    }

    public bool TemMotivo => !string.IsNullOrEmpty(MotivoApurar);

    /// <summary>
    /// «N2» under pt-BR gives «1.234,56».
    /// </summary>
    static readonly CultureInfo Br = new("pt-BR");
}

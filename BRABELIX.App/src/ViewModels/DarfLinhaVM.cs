using System.Globalization;
using BRABELIX.App.Services;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>Uma linha da tela de guias de pagamento do contribuinte.</summary>
public sealed partial record DarfLinhaVM(Darf D)
{
    /// <summary>
    /// Amounts and dates are formatted in pt-BR, so 1234.5 shows as "1.234,50"; "dddd" gives the
    /// weekday name in Portuguese.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");
    public long Id => D.Id;
    public string Codigo => D.Codigo;
    public string Competencia => D.Competencia;
    public string CompetenciaFmt => MesAno(D.Competencia);

    /// <summary>
    /// O período de apuração é «AAAA-MM»; na tela ele aparece como MM/AAAA.
    /// Um texto fora desse formato volta como está.
    /// </summary>
    public static string MesAno(string competencia) =>
        competencia.Length < 7 || competencia[4] != '-'
            ? competencia
            : $"{competencia[5..7]}/{competencia[..4]}";

    /// <summary>Nome do tributo a partir do código (ou "" se a classificação não se aplica).</summary>
    public string TributoTxt
    {
        get
        {
            // MotorDe throws ArgumentOutOfRangeException for codes it does not classify; the row
            // then shows no tax name instead of failing the whole screen.
            try { return GeradorDeDarf.NomeDe(GeradorDeDarf.MotorDe(D)); }
            catch (ArgumentOutOfRangeException) { return ""; }
        }
    }
    public string Contribuinte { get; init; } = "";
    // Nome do tributo e, na mesma linha, o CPF/CNPJ. Os dois somem independentes.
    public string TributoEContribuinte => string.Join(" · ", new[] { TributoTxt, Contribuinte }.Where(s => s.Length > 0));
    /// <summary>
    /// ValorEfetivo is the value shown; when it was adjusted by hand, AjusteTxt keeps the
    /// calculated Valor visible.
    /// </summary>
    public string ValorFmt => D.ValorEfetivo.ToString("N2", Br);
    public string AjusteTxt => D.ValorAjustado.HasValue ? $"ajustado à mão · calculado: {D.Valor.ToString("N2", Br)}" : "";
    public string ValorAjustadoDigitado { get; set; } = "";
    public string CalculadoFmt => D.Valor.ToString("N2", Br);
    /// <summary>
    /// Any date DateTime can parse is shown as dd/MM/yyyy; an unparseable text is shown unchanged.
    /// </summary>
    public string Vencimento => DateTime.TryParse(D.Vencimento, out var d) ? d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : D.Vencimento;

    /// <summary>O vencimento como data, quando está no formato AAAA-MM-DD.</summary>
    private DateOnly? VencimentoData =>
        DateOnly.TryParseExact(D.Vencimento, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var dt) ? dt : null;

    /// <summary>
    /// Shown only for unpaid slips whose due date parses as AAAA-MM-DD and falls on an optional or
    /// municipal holiday known to the fiscal calendar.
    /// </summary>
    public bool TemPagueAteAntes =>
        D.Status != "pago" && VencimentoData is { } venc &&
        CalendarioFiscal.PontoFacultativoOuMunicipal(venc) is not null;

    public string PagueAteTxt
    {
        get
        {
            // The second pattern on VencimentoData only binds venc; TemPagueAteAntes being true
            // already means the date parsed.
            if (!TemPagueAteAntes || VencimentoData is not { } venc) return "";
            var que = CalendarioFiscal.PagueAte(venc);
            var por = CalendarioFiscal.PontoFacultativoOuMunicipal(venc);
            // The holiday name decides the article: a name starting with "o " becomes "no …" and
            // adds no bank note, any other name gets "na …" plus ", sem expediente bancário".
            var (natalina, fundado) = por?.StartsWith("o ", StringComparison.Ordinal) == true
                ? ($"no {por[2..]}", "")
                : ($"na {por}", ", sem expediente bancário");
            return $"Pague até {que.ToString("dd/MM/yyyy", Br)} ({que.ToString("dddd", Br)}): o vencimento {venc.ToString("dd/MM/yyyy", Br)} cai " +
                $"{natalina}{fundado}. " +
                // O prazo legal e o cálculo da mora não se mexem — o que se ganha é
                // a data certa, para não pagar em mora sem querer.
                $"O prazo legal e a mora seguem contando de {venc.ToString("dd/MM/yyyy", Br)}. Feriados municipais não estão no calendário do BRABELIX — confira o expediente bancário da sua cidade.";
        }
    }
    /// <summary>
    /// "pago" still reads "pago em parte" while principal is missing, matching EhPago.
    /// </summary>
    public string StatusTxt => D.Status switch
    {
        // Abaixo do mínimo não é para recolher e o valor soma ao próximo DARF do mesmo código
        // (Lei 9.430/1996, art. 68 §1º).
        "abaixo_minimo" => SomadoAoComp is null
            ? "abaixo do mínimo — não recolher; soma ao próximo DARF do mesmo código"
            : $"abaixo do mínimo — somado ao DARF de {MesAno(SomadoAoComp)}",
        "a_recolher" => EhVencido ? "vencido" : "a recolher",
        "pago" => FaltaDoPrincipal is > 0 ? "pago em parte" : "pago",
        "pago_parcial" => "pago em parte",
        _ => D.Status,
    };
    public bool AbaixoMinimo => D.Status == "abaixo_minimo";
    // «Pago» com valor a menos não é pago.
    public bool EhPago => D.Status == "pago" && FaltaDoPrincipal is not > 0;

    // Vencido: ainda a recolher (ou pago em parte) e já com mora estimada.
    public bool EhVencido => D.Status is "a_recolher" or "pago_parcial" && TemMoraEstimada;
    /// <summary>
    /// Unpaid or partly paid slips split into overdue and to-collect by whether mora is estimated,
    /// so exactly one of EhVencido and EhARecolher is true for those statuses.
    /// </summary>
    public bool EhARecolher => D.Status is "a_recolher" or "pago_parcial" && !TemMoraEstimada;
    public string? SomadoAoComp { get; init; }
    public IReadOnlyList<string> MesesSomados { get; init; } = [];
    public bool TemAcumulado => D.Acumulado is > 0;
    /// <summary>
    /// The accumulated amount lists the months it came from, formatted by MesAno, and the new total
    /// that must be paid by this slip's due date.
    /// </summary>
    public string AcumuladoTxt => D.Acumulado is { } acc && acc > 0
        ? $"Inclui {acc.ToString("N2", Br)} de {string.Join(", ", MesesSomados.Select(MesAno))} (abaixo do mínimo de R$ 10,00 — a lei manda somar ao próximo DARF do mesmo código): " +
          $"a recolher {D.TotalARecolher.ToString("N2", Br)} até o vencimento deste (Lei 9.430/1996, art. 68 §1º)."
        : "";
    /// <summary>
    /// An em dash marks a slip with no payment recorded.
    /// </summary>
    public string ValorPagoFmt => D.ValorPago.HasValue ? D.ValorPago.Value.ToString("N2", Br) : "—";

    // ---- Resultado M13 -------------------------------------------------------
    public ResultadoDarf? Resultado { get; init; }
    /// <summary>
    /// A below-minimum slip already added to a later month shows "somado" and "—" for the
    /// difference instead of its own M13 result.
    /// </summary>
    public bool SomadoEmOutro => AbaixoMinimo && SomadoAoComp is not null;
    public string ClassificacaoTxt => SomadoEmOutro ? "somado"
        : Resultado?.Classificacao switch
        {
            M13Classificacao.quitado => "quitado",
            M13Classificacao.a_complementar => "a complementar",
            M13Classificacao.a_restituir => "a restituir",
            _ => "não pago",
        };
    public string DiferencaFmt => SomadoEmOutro ? "—" : Resultado?.Diferenca.ToString("N2", Br) ?? "—";
    public string ValorPagoDigitado { get; set; } = "";
    /// <summary>
    /// After a partial payment the amount due is what was paid plus what is missing, e.g. 80,00
    /// paid and 20,00 missing shows 100,00; otherwise it is the total to collect.
    /// </summary>
    public string DevidoFmt => (D.ValorPago is { } pagoAntes && FaltaDoPrincipal is > 0
        ? pagoAntes + FaltaDoPrincipal.Value   // parcial: o já pago mais o que falta
        : D.TotalARecolher).ToString("N2", Br);

    /// <summary>
    /// O que ainda falta de principal depois de um pagamento por valor: com valor ajustado
    /// à mão, contra o total a recolher; sem ele, a diferença apurada no resultado.
    /// </summary>
    private decimal? FaltaDoPrincipal => D.ValorPago is { } pago && pago > 0 && Resultado is not null
        ? D.ValorAjustado.HasValue
            ? Math.Max(0, D.TotalARecolher - pago)
            : Math.Max(0, Resultado.Diferenca)
        : null;

    /// <summary>O principal que vai ao SICALC: o que ainda falta, ou o total a recolher.</summary>
    private decimal PrincipalDoSicalc => FaltaDoPrincipal ?? D.TotalARecolher;
    /// <summary>
    /// Below-minimum slips are not to be paid on their own, so they get no payment form and no
    /// SICALC fields.
    /// </summary>
    public bool PodeBaixar => !AbaixoMinimo;
    /// <summary>Data do pagamento digitada na tela.</summary>
    public string DataPagamentoDigitada { get; set; } = "";
    /// <summary>Multa paga naquela data (R$), digitada na tela.</summary>
    public string MultaDigitada { get; set; } = "";
    /// <summary>Juros pagos naquela data (R$), digitados na tela.</summary>
    public string JurosDigitados { get; set; } = "";
    /// <summary>Estimativa da multa, ou 0,00 quando não há mora estimada.</summary>
    public string MultaSugeridaFmt => Mora is { TemMora: true } m
        ? $"estimativa {m.Multa.ToString("N2", Br)}"
        : "0,00";
    public string JurosSugeridosFmt => Mora is { TemMora: true, Juros: { } j }
        ? $"estimativa {j.ToString("N2", Br)}"
        : "0,00";               // sem mora ou mora ainda não estimada
    /// <summary>A conta por onde o pagamento saiu.</summary>
    public Conta? ContaDoPagamento { get; set; }
    /// <summary>As contas que se podem escolher para o pagamento.</summary>
    public IReadOnlyList<Conta> ContasDoPagamento { get; init; } = [];

    /// <summary>O formulário de pagamento aparece enquanto não há pagamento ou ainda falta complementar.</summary>
    public bool MostrarFormularioDePagamento => PodeBaixar && (!TemPagamento || FaltaAComplementar);

    /// <summary>O DARF já tem um pagamento registrado.</summary>
    public bool TemPagamento => D.ValorPago is not null;

    /// <summary>Tem principal faltando depois de um pagamento.</summary>
    public bool FaltaAComplementar => FaltaDoPrincipal is > 0;

    /// <summary>Orientação para registrar o complemento quando falta principal.</summary>
    public string ComplementoTxt => FaltaAComplementar
        ? $"Falta {FaltaDoPrincipal!.Value.ToString("N2", Br)} de principal. Para registrar o complemento, informe o principal inteiro ({DevidoFmt}), a multa e os juros da diferença e o dia em que ela saiu da conta: o pagamento anterior fica no mês dele."
        : "";

    /// <summary>O que a baixa gravou: data, conta, principal, multa e juros.</summary>
    public string PagamentoTxt => D.ValorPago is { } pago
        ? D.DataPagamento is null
            // Pagamentos de antes da versão que grava a data, a multa e os juros.
            ? $"Pago: principal {pago.ToString("N2", Br)} — registrado antes da versão que guarda o dia, a multa e os juros."
            : $"Pago em {DataDoDominio.ParaTela(D.DataPagamento)}" +
              $"{(ContaDoPagamento is { } conta ? $" pela conta «{conta.Nome.Trim()}»" : "")}" +
              $": principal {pago.ToString("N2", Br)} + multa {(D.MultaPaga ?? 0m).ToString("N2", Br)} " +
              $"+ juros {(D.JurosPagos ?? 0m).ToString("N2", Br)} = {D.TotalPago!.Value.ToString("N2", Br)}."
        : "";

    // ---- Mora (pagamento fora do prazo) -------------------------------------
    public bool TemMora => Resultado?.TemMora == true;
    public ResultadoMora? Mora { get; init; }
    /// <summary>Data de hoje como a tela a mostra, citada nos textos de estimativa.</summary>
    public string HojeTela { get; init; } = "";
    /// <summary>Há mora estimada para esta guia.</summary>
    public bool TemMoraEstimada => Mora is { TemMora: true };

    /// <summary>Rótulos dos campos do SICALC, com os números.</summary>
    public IReadOnlyList<CampoDoSicalc> SicalcCampos
    {
        get
        {
            if (AbaixoMinimo) return [];
            // Multa and juros are used only when mora is actually estimated; otherwise the fine is
            // 0,00 and juros stays null without meaning "missing".
            var m = Mora is { TemMora: true } ? Mora : null;
            var multa = m?.Multa ?? 0m;
            var juros = m?.Juros;
            // Mora estimada sem taxa do mês: o total não pode sair.
            var semJuros = m is not null && juros is null;
            // Same conversion as MesAno: "2024-03" becomes "03/2024", and any other text passes
            // through unchanged.
            var comp = D.Competencia.Length == 7 && D.Competencia[4] == '-'
                ? $"{D.Competencia[5..]}/{D.Competencia[..4]}" : D.Competencia;
            var rotJuros = semJuros
                ? $"09 · Valor dos Juros — faltam as taxas de {m!.MesQueFalta}"
                : "09 · Valor dos Juros e/ou Encargos";
            // The total is an estimate for today's date, so without HojeTela it is withheld even
            // when juros is known.
            var semHoje = string.IsNullOrWhiteSpace(HojeTela);
            var semTotal = semJuros || semHoje;
            var rotTotal = semJuros
                ? $"10 · Valor Total — não somado: faltam as taxas de {m!.MesQueFalta}"
                : semHoje ? "10 · Valor Total — não somado: a data de hoje não chegou a esta tela"
                : $"10 · Valor Total — estimativa se pago em {HojeTela}";
            return
            [
                new("02", "02 · Período de Apuração", comp),
                new("04", "04 · Código da Receita", D.Codigo),
                new("06", "06 · Data de Vencimento", Vencimento),
                new("07", "07 · Valor do Principal", PrincipalDoSicalc.ToString("N2", Br)),
                new("08", "08 · Valor da Multa", multa.ToString("N2", Br)),
                new("09", rotJuros, semJuros ? "—" : juros.GetValueOrDefault().ToString("N2", Br)),
                new("10", rotTotal, semTotal ? "—" : (PrincipalDoSicalc + multa + juros.GetValueOrDefault()).ToString("N2", Br)),
            ];
        }
    }

    /// <summary>Tudo junto, para copiar — o SICALC dará o número exato.</summary>
    public string SicalcTexto => SicalcCampos.Count == 0 ? ""
        : string.Join("\n", SicalcCampos.Select(c => $"{c.Rotulo}: {c.Valor}"))
        + "\n\n" + SicalcAviso
        + "\nO valor a recolher é o que o SICALC da Receita calcula no dia do pagamento.";

    /// <summary>Aviso de que no «Valor pago» vai só o principal.</summary>
    public string SicalcAviso =>
        "Este total não é o «Valor pago» da grade: naquele campo vai só o PRINCIPAL, sem multa e sem juros.";

    /// <summary>Há campos do SICALC e a guia não está quitada nem a restituir.</summary>
    public bool TemSicalc => SicalcCampos.Count > 0
        && Resultado?.Classificacao is not (M13Classificacao.quitado or M13Classificacao.a_restituir);

    public string MoraTxt
    {
        get
        {
            if (Mora is not { TemMora: true } m) return "";
            var multa = $"multa de cerca de {m.Multa.ToString("N2", Br)} ({m.MultaPct.ToString("N2", Br)} %)";
            // Without estimated interest the text points at the missing month; the [3..] slice
            // drops the first three characters of MesQueFalta.
            if (!m.JurosEstimados)
                return $"Estimativa se pago hoje ({HojeTela}): {multa}; juros ainda não estimados — faltam as taxas de {m.MesQueFalta}: " +
                    $"busque as taxas de {m.MesQueFalta[3..]} com «Atualizar tudo», no Início.";
            // A zero interest rate means payment falls in the due month, so no interest amount is
            // cited.
            var juros = m.JurosPct != 0
                ? $"juros de cerca de {m.Juros!.Value.ToString("N2", Br)} ({m.JurosPct!.Value.ToString("N2", Br)} %)"
                : "sem juros (pagamento no mês do vencimento)";
            return $"Estimativa se pago hoje ({HojeTela}): {multa} e {juros} — Lei 9.430/1996, art. 61. " +
                "Emita o DARF no SICALC na data do pagamento: é ele que calcula o valor a recolher.";
        }
    }

    public sealed record CampoDoSicalc(string Numero, string Rotulo, string Valor);
}

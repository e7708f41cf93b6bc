using System.Globalization;
using BRABELIX.App.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>Uma linha de financiamento de bem: o contrato, o bem financiado, o saldo
/// devedor e quantas parcelas seguem em aberto.</summary>
public sealed record FinanciamentoDeBemLinhaVM(
    long ContratoId, long BemId,
    string Descricao, string Bem, string SaldoFmt, int ParcelasAbertas, string? Pergunta = null)
{
    public bool TemPergunta => Pergunta is not null;

    public string Frase =>
        $"{Descricao} · bem: {Bem} · saldo devedor {SaldoFmt} · {Plural.De(ParcelasAbertas, "parcela", "parcelas")} em aberto";
}

/// <summary>Uma parcela do cronograma de um empréstimo, paga ou em aberto.</summary>
public sealed record ParcelaDoEmprestimoVM(
    long Id, int Numero, string VencimentoIso, decimal Valor, bool Paga, string DataPagamentoIso, bool TemLancamento)
{
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// The payment date is shown only when at least ten characters are present; the first ten are
    /// passed on as the date, and anything shorter yields just "paga".
    /// </summary>
    public string Frase =>
        $"Parcela {Numero} · vence {DataDoDominio.ParaTela(VencimentoIso)} · R$ " +
        $"{Valor.ToString("N2", Br)} · " + (Paga
            ? (DataPagamentoIso is { Length: >= 10 } d ? "paga em " + DataDoDominio.ParaTela(d[..10]) : "paga")
            : "em aberto");

    /// <summary>
    /// Undoing a payment requires a linked entry, so a paid instalment without one cannot be
    /// reverted from the row.
    /// </summary>
    public bool PodeDesfazer => Paga && TemLancamento;
}

public sealed record EmprestimoLinhaVM(
    long Id, string Descricao, string SaldoFmt, int ParcelasAbertas,
    string? SaldoInformadoEm = null, string? Pergunta = null, string? RotuloDoSim = null)
{
    public bool Destacado { get; init; }

    public bool TemPergunta => Pergunta is not null;

    public bool TemSaldoInformado => SaldoInformadoEm is not null;

    /// <summary>Qual formulário a linha oferece ("registrar" ou "amortizar"), ou nenhum.</summary>
    public string? Formulario { get; init; }

    public bool TemFormulario => Formulario is not null;

    /// <summary>
    /// The note field appears with either form, unlike the rule and the amortization effect, which
    /// each belong to one form.
    /// </summary>
    public bool TemObservacao => Formulario is not null;

    public bool TemRegra => Formulario == "registrar";

    public bool ComCronograma => !SemCronograma;

    public bool TemEfeitoDaAmortizacao => Formulario == "amortizar";

    public FinanciamentoViewModel Tela { get; init; } = null!;

    /// <summary>
    /// In the switch, SaldoDeAbertura takes precedence over TemSaldoInformado only in the
    /// no-schedule case; with a schedule the opening-balance flag is ignored and only the
    /// bank-reported date changes the text.
    /// </summary>
    public string Resumo => (SemCronograma, SaldoDeAbertura, TemSaldoInformado)
        switch
        {
            (false, _, false) => $"saldo devedor {SaldoFmt} · {Plural.De(ParcelasAbertas, "parcela aberta", "parcelas abertas")}",

            (false, _, true) => $"saldo devedor {SaldoFmt} (informado pela instituição em {SaldoInformadoEm}, menos o que foi pago depois) · " +
                $"{Plural.De(ParcelasAbertas, "parcela aberta", "parcelas abertas")}",

            // Sem cronograma, não há parcela em aberto, logo não há contagem; o que há é o
            // registro dos pagamentos.
            (true, _, _) =>
                $"saldo devedor {SaldoFmt} ({(SaldoDeAbertura ? "o saldo de " + SaldoInformadoEm : TemSaldoInformado ? "informado pela instituição em " + SaldoInformadoEm : "o valor do contrato")}, " +
                $"menos os pagamentos registrados) · sem parcelas na agenda · " +
                (Pagamentos == 0 ? "nenhum pagamento registrado" : $"{Plural.De(Pagamentos, "pagamento registrado", "pagamentos registrados")}, {TotalPagoFmt} no total")
        };

    /// <summary>Sem parcelas na agenda.</summary>
    public bool SemCronograma { get; init; }

    /// <summary>O cronograma do empréstimo, parcela a parcela: o que vence e o que já foi pago.</summary>
    public System.Collections.Generic.IReadOnlyList<ParcelaDoEmprestimoVM> Parcelas { get; init; } = System.Array.Empty<ParcelaDoEmprestimoVM>();
    public bool TemParcelas => Parcelas.Count > 0;

    /// <summary>O saldo parte de um saldo de abertura, e não do valor do contrato; os
    /// pagamentos registrados abatem dele.</summary>
    public bool SaldoDeAbertura { get; init; }

    public int Pagamentos { get; init; }

    /// <summary>
    /// Matches the pt-BR format used for amounts, so a row with no payments still reads as a valid
    /// total.
    /// </summary>
    public string TotalPagoFmt { get; init; } = "0,00";

    /// <summary>
    /// Returning to the calculated balance is offered only when the bank-reported balance is not
    /// itself the opening balance, since then no contract-based figure stands behind it.
    /// </summary>
    public bool PodeVoltarAoSaldoCalculado => TemSaldoInformado && !SaldoDeAbertura;
}

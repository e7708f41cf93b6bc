using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using BRABELIX.Contracts;
using BRABELIX.Data;
using BRABELIX.Motores;

namespace BRABELIX.App.Services;

/// <summary>A parte que monta o cronograma do compromisso e confere as aplicações da conta.</summary>
public sealed partial class CarteiraDoOpenFinance
{
    /// <summary>
    /// Brazilian culture, for text shown to the user.
    /// </summary>
    private static readonly CultureInfo Br = new CultureInfo("pt-BR");

    /// <summary>Parcelas em aberto de um contrato de empréstimo, pela resposta da instituição.
    /// A soma de «pagas + a vencer» vale para qualquer unidade de prazo (mês, ano, dia ou semana);
    /// quando o número de parcelas não vem separado, cai para o prazo × a unidade contratada.</summary>
    /// <exception cref="InvalidOperationException">A parcela não é mensal ou a resposta não traz prazo.</exception>
    public static (int Parcelas, string Nota) ParcelasMensais(JsonElement loan, JsonElement inst)
    {
        // A conta é em meses: parcela quinzenal, semanal ou trimestral não cabe nela — em vez de
        // devolver um número errado, pede a mão.
        var periodicidade = (S(loan, "installmentPeriodicity") ?? "MONTHLY").ToUpperInvariant();
        // Anything other than a monthly periodicity stops here, because every count below is in
        // months; a missing periodicity is treated as monthly.
        if (periodicidade != "MONTHLY" && periodicidade != "MENSAL")
        {
            throw new InvalidOperationException($"A instituição informa parcelas «{periodicidade.ToLowerInvariant()}» — o BRABELIX só monta cronograma mensal; cadastre este contrato à mão em Investimentos › Financiamento (SAC/PRICE).");
        }

        // When inst is not a JSON object, both the total and the sum stay empty, and only the
        // error at the end can follow.
        var noEixo = inst.ValueKind == JsonValueKind.Object ? I(inst, "totalNumberOfInstallments") : null;
        // Paid plus due counts instalments whatever the term unit; a missing paid count is taken
        // as zero, and without a due count the sum is zero and so unused.
        var paraCalcular = inst.ValueKind == JsonValueKind.Object && I(inst, "dueInstallments") is int aVencer
            ? (I(inst, "paidInstallments") ?? 0) + aVencer
            : 0;

        // A missing or blank unit is read as months, so a bare total is taken as a month count.
        var tipo = (inst.ValueKind == JsonValueKind.Object ? S(inst, "typeNumberOfInstallments") : null)?.Trim().ToUpperInvariant() ?? "MONTH";
        switch (tipo)
        {
            case "MONTH":
            case "MES":
            case "MÊS":
            case "MONTHLY":
                // A zero or negative total falls through to the paid-plus-due sum.
                if (noEixo is > 0) return (noEixo.Value, string.Empty);
                break;
            case "ANO":
            case "YEAR":
                // A yearly term is turned into monthly instalments: 5 years gives 60.
                if (noEixo is > 0) return (noEixo.Value * 12, $" (prazo informado: {Plural.De(noEixo ?? 0, "ano", "anos")})");
                break;
            case "DAY":
            case "DIA":
                // For daily and weekly terms the paid-plus-due count from the institution wins
                // over the converted term, which is only an estimate.
                if (paraCalcular > 0) return (paraCalcular, $" (prazo informado: {Plural.De(noEixo ?? 0, "dia", "dias")}; parcelas contadas pela instituição)");
                // Days become months at 30.4375 days each, the average month over a leap-year
                // cycle; 365 days gives round(11.99) = 12. Max keeps a short term at one month,
                // never zero.
                if (noEixo is > 0) return (Math.Max(1, (int)Math.Round(noEixo.Value / 30.4375)), $" (prazo informado: {Plural.De(noEixo ?? 0, "dia", "dias")})");
                break;
            case "WEEK":
            case "SEMANA":
                if (paraCalcular > 0) return (paraCalcular, $" (prazo informado: {Plural.De(noEixo ?? 0, "semana", "semanas")}; parcelas contadas pela instituição)");
                // Weeks become months at 4.348 weeks each; 104 weeks gives round(23.92) = 24. Max
                // keeps the result at least 1.
                if (noEixo is > 0) return (Math.Max(1, (int)Math.Round(noEixo.Value / 4.348)), $" (prazo informado: {Plural.De(noEixo ?? 0, "semana", "semanas")})");
                break;
        }
        // Reached for an unknown unit, or when the unit's own branch had no positive term; the
        // paid-plus-due sum is the last source before giving up.
        if (paraCalcular > 0) return (paraCalcular, " (parcelas contadas pela instituição: pagas + a vencer)");
        throw new InvalidOperationException("A instituição não informou o número de parcelas.");
    }

    /// <summary>O número em texto pela cultura invariante, sem a cultura do usuário; sem valor, null.</summary>
    internal static string TextoInvariante(decimal? v) => v?.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Modalidades de dívida rotativa (cheque especial, conta garantida, adiantamento).</summary>
    private static readonly string[] MarcasDeRotativo = ["CHEQUE_ESPECIAL", "CHEQUE ESPECIAL", "ADIANTAMENTO", "OVERDRAFT", "CONTA_GARANTIDA", "CONTA GARANTIDA"];

    /// <summary>Nomes em maiúscula, só letras e dígitos, sem acento: «Título Bancário» vira «TITULOBANCARIO».</summary>
    internal static string ChaveDeNome(string s) => new string((
        from c in (s ?? string.Empty).Normalize(System.Text.NormalizationForm.FormD)
        where char.IsLetterOrDigit(c)
        select c).ToArray()).ToUpperInvariant();

    /// <summary>Resultado da conferência de uma linha com a carteira.</summary>
    /// <param name="Situacao">Leitura curta da situação, para a mensagem.</param>
    /// <param name="PodeRegistrar">A linha traz o suficiente para virar lançamento.</param>
    /// <param name="PodeAtualizar">Já existe em carteira: dá para alinhar data e valor pela instituição.</param>
    /// <param name="AlvoId">A aplicação da carteira que seria atualizada.</param>
    public sealed record Conferencia(string Situacao, bool PodeRegistrar = false, bool PodeAtualizar = false, long? AlvoId = null, bool PedeMovimentos = false, long? CandidataDec = null);

    /// <summary>Uma aplicação de carteira disponível, para o usuário escolher e para sugerir sozinha.</summary>
    public sealed record AplicacaoQueCombina(long Id, string Nome, string Moeda, bool Parecida, bool MesmaMoeda, string DeQuem);

    /// <summary>O que o usuário digitou para comprar uma aplicação com lançamento: data, valor e quantidade.</summary>
    public sealed record CompraInformada(string Data, decimal Valor, decimal Quantidade);

    /// <summary>Onde a aplicação vai ficar e se é preciso perguntar ao usuário; Nota, quando vem, é um aviso.</summary>
    public sealed record LugarDaAplicacao(string Lugar, bool Perguntar, string Nota);

    /// <summary>Uma transação da aplicação como a instituição a informa, com o <c>Json</c> inteiro da resposta.</summary>
    public sealed partial record LinhaDaPrevia(string Id, string Data, string Tipo, decimal? Quantidade, decimal? Valor, decimal? Total, string Situacao, bool Entra, JsonElement Json);
}

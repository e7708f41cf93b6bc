using System.Globalization;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.Services;

/// <summary>
/// Os textos da ficha de apuração da renda variável de um mês, como ela fica na tela:
/// a competência, o vencimento do DARF, o que foi pago e o que falta, e a situação do mês.
/// </summary>
public static class FichaDeApuracao
{
    /// <summary>
    /// Month names come out in pt-BR lower case, for example "março de 2024".
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>O título do DARF de um mês, na tela: «mês de ano».</summary>
    public static string Competencia(int ano, int mes) => mes is < 1 or > 12 || ano is < 1900 or > 2100
        ? ""
        : $"{Br.DateTimeFormat.GetMonthName(mes)} de {ano}";

    /// <summary>O vencimento do DARF de um mês, na tela — o mesmo
    /// <see cref="BRABELIX.Motores.CalendarioFiscal.VencimentoDoDarf" /> da apuração que o gravou:
    /// a tela não inventa a data.</summary>
    public static string Vencimento(int ano, int mes) => mes is < 1 or > 12 || ano is < 1900 or > 2100
        ? ""
        : "vence em " + BRABELIX.Motores.CalendarioFiscal.VencimentoDoDarf(ano, mes).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>O que o DARF do mês diz sobre o recolhimento: «DARF pago» ou «DARF pago
    /// em parte», com a data quando cadastrada; <c>null</c> nos outros casos.</summary>
    public static string? Pago(Darf? d) => d?.Status switch
    {
        "pago" => "DARF pago" + DataDoPagamento(d),
        "pago_parcial" => "DARF pago em parte" + DataDoPagamento(d),
        _ => null,
    };

    /// <summary>O pago do DARF, com o que falta para quitar o devido:
    /// «DARF pago em parte em dd/mm/aaaa · falta X».</summary>
    public static string? Pago(Darf? d, decimal devido)
    {
        // Only "pago" and "pago_parcial" go on; any other status or a null DARF returns null.
        string? texto = Pago(d);
        if (texto is not { } tt) return null;
        // When something is still owed, even a DARF marked "pago" is shown as partly paid.
        decimal falta = Falta(d!, devido);
        if (falta > 0)
            return "DARF pago em parte" + DataDoPagamento(d!) + " · falta " + falta.ToString("N2", Br);
        // A partial status whose amount now covers what is owed is shown as fully paid.
        return d!.Status == "pago_parcial" ? "DARF pago" + DataDoPagamento(d) : tt;
    }

    /// <summary>O que falta para quitar o DARF: o devido mais o acumulado, arredondado
    /// a centavos, menos o pago; sem valor pago, nada.</summary>
    public static decimal Falta(Darf d, decimal devido) => d.ValorPago is not { } pg ? 0
        : Math.Max(0, Math.Round(devido + (d.Acumulado ?? 0), 2, MidpointRounding.AwayFromZero) - pg);

    /// <summary>O pago do DARF, com a data de pagamento.</summary>
    public static string? PagoEm(Darf d, decimal devido) => Falta(d, devido) > 0
        ? "pago em parte" + DataDoPagamento(d)
        : PagoEm(d);

    /// <summary>
    /// The date is parsed with the invariant culture; a missing or unparsable date gives just
    /// "pago".
    /// </summary>
    public static string? PagoEm(Darf d) => DateOnly.TryParse(d.DataPagamento, CultureInfo.InvariantCulture, out var pg)
        ? "pago em " + pg.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
        : "pago";

    /// <summary>A data de pagamento do DARF, quando cadastrada.</summary>
    private static string DataDoPagamento(Darf d) => DateOnly.TryParse(
        d.DataPagamento, CultureInfo.InvariantCulture,
        out var data)
        ? " em " + data.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
        : "";

    /// <summary>O balde é de ações em operação comum?</summary>
    public static bool EhAcaoEmOperacaoComum(BaldeRv b)
        => b.Cenario.Modalidade == BRABELIX.Contracts.M02Modalidade.swing && b.Cenario.AtivoTipo == BRABELIX.Contracts.M02AtivoTipo.acao;

    /// <summary>O rótulo da caixa da apuração: «operação comum» e «day trade».</summary>
    public static string RotuloDaCaixa(string rotulo) => rotulo switch
    {
        "swing" => "operação comum",
        "day-trade" => "day trade",
        _ => rotulo,
    };

    /// <summary>O aviso do DARF abaixo do valor mínimo.</summary>
    public const string AbaixoDoPiso = "Abaixo de R$ 10: soma ao próximo DARF";

    /// <summary>O valor mínimo do DARF.</summary>
    public const decimal Piso = 10;

    /// <summary>O DARF fica abaixo do valor mínimo de recolhimento?</summary>
    public static bool AbaixoDoMinimo(decimal darf) => darf is > 0 and < Piso;

    /// <summary>A palavra da situação da apuração na tela; a neutra pode trazer a sua.</summary>
    public static string Texto(SituacaoDaApuracao s, string? neutra = null) => s switch
    {
        SituacaoDaApuracao.Recolher => "DARF a recolher",
        SituacaoDaApuracao.Isento => "Isento",
        SituacaoDaApuracao.Compensar => "Prejuízo a compensar",
        SituacaoDaApuracao.Neutra => neutra ?? "Sem imposto no mês",
        _ => "",
    };
}

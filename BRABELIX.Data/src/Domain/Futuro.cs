using System.Globalization;
using System.Text.RegularExpressions;

namespace BRABELIX.Data.Domain;

/// <summary>
/// Contrato futuro da B3, com a linha de apuração a que pertence (dólar, índices, juros ou outros).
///
/// O contrato guarda o multiplicador, que no cálculo do resultado pesa tanto quanto o preço: o mesmo
/// ajuste de um ponto do índice dá R$ 0,20 num mini e R$ 1,00 no cheio.
/// </summary>
public sealed record FuturoContrato(
    long Id,
    string Codigo,
    string Raiz,
    string Vencimento,
    decimal Multiplicador,
    string Linha,
    string CriadoEm)
{
    public const string Dolar = "dolar";
    public const string Indice = "indice";
    public const string Juros = "juros";
    public const string Outros = "outros";

    public static readonly IReadOnlyList<string> Linhas = new[] { Dolar, Indice, Juros, Outros };

    /// <summary>
    /// Any value outside the four constants, including one in different casing, falls to the
    /// "outros" name.
    /// </summary>
    public static string NomeDaLinha(string linha) => linha switch
    {
        Dolar => "Mercado futuro, dólar dos EUA",
        Indice => "Mercado futuro, índices",
        Juros => "Mercado futuro, juros",
        _ => "Mercado futuro, outros",
    };

    /// <summary>
    /// Contrato novo, sem banco. A raiz sai do código quando ele é reconhecido; o que não for,
    /// fica como digitado, porque a raiz de um produto que ninguém catalogou não tem como chutar.
    /// </summary>
    public static FuturoContrato Novo(string codigo, decimal multiplicador, string linha, string vencimento)
    {
        string c = codigo.Trim().ToUpperInvariant();
        // When the code does not fit the B3 pattern, the whole trimmed upper-case code becomes the
        // root.
        string raiz = CodigoDeFuturo.Ler(c)?.Raiz ?? c;
        return new FuturoContrato(0, c, raiz, vencimento, multiplicador, linha, "");
    }
}

/// <summary>
/// Uma operação de compra ou venda num contrato futuro.
/// </summary>
public sealed record FuturoOperacao(
    long Id,
    long ContratoId,
    long? ContaId,
    string Tipo,
    string Data,
    decimal Quantidade,
    decimal Preco,
    decimal Custos,
    decimal Irrf,
    long? OrigemId,
    bool NaoDayTrade,
    string CriadoEm)
{
    public const string Compra = "compra";
    public const string Venda = "venda";

    public static FuturoOperacao Nova(long contratoId, string tipo, string data,
        decimal quantidade, decimal preco, decimal custos = 0m, long? contaId = null,
        decimal irrf = 0m, bool naoDayTrade = false, long? origemId = null) =>
        new(0, contratoId, contaId, tipo, data, quantidade, preco, custos, irrf,
            origemId, naoDayTrade, "");
}

/// <summary>
/// O código da B3 que identifica o contrato: 3 caracteres da raiz, uma letra do mês e o ano com 2 dígitos.
/// WINJ26 é o mini-índice de abril de 2026; DOLK26, o dólar de maio de 2026; DI1F30, o DI.
/// </summary>
public static partial class CodigoDeFuturo
{
    private const string LetrasDosMeses = "FGHJKMNQUVXZ";

    /// <summary>
    /// The month class must list the same letters as LetrasDosMeses, because the month number is
    /// the letter's position in that string.
    /// </summary>
    [GeneratedRegex(@"^([A-Z][A-Z0-9]{2})([FGHJKMNQUVXZ])(\d{2})$")]
    private static partial Regex Rx();

    public sealed record Lido(string Raiz, int Mes, int Ano);

    public static Lido? Ler(string codigo)
    {
        // A null, padded or lower-case code is accepted. Anything that fails the pattern returns
        // null.
        var m = Rx().Match((codigo ?? "").Trim().ToUpperInvariant());
        if (!m.Success) return null;
        return new Lido(m.Groups[1].Value,
            LetrasDosMeses.IndexOf(m.Groups[2].Value[0]) + 1,
            2000 + int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
    }

    /// <summary>DI1, DDI, FRC, DAP, DIL e FRP são raízes de juros ou cupom, da linha de juros.</summary>
    public static bool EhJurosOuCupom(string raiz) =>
        raiz is "DI1" or "DDI" or "FRC" or "DAP" or "DIL" or "FRP";

    /// <summary>
    /// Multiplicador pelo código. O WIN vale 0,20 o ponto (mini-índice) e o WDO 10,00 o ponto
    /// (mini-dólar); os contratos cheios, IND e DOL, valem 1,00 e 50,00 o ponto.
    /// Os demais, inclusive os de juros, ficam sem multiplicador, e é preciso conferir
    /// na nota antes de lançar.
    /// </summary>
    public static SugestaoDeContrato Sugestao(string codigo)
    {
        var lido = Ler(codigo);
        // An unreadable code yields the "outros" line with no multiplier and no expiry.
        if (lido is null) return new SugestaoDeContrato(null, BRABELIX.Data.Domain.FuturoContrato.Outros, null, false);
        string? vencimento = VencimentoIso(lido);
        return lido.Raiz switch
        {
            "WIN" => new SugestaoDeContrato(0.2m, BRABELIX.Data.Domain.FuturoContrato.Indice, vencimento, true),
            "IND" => new SugestaoDeContrato(1m, BRABELIX.Data.Domain.FuturoContrato.Indice, vencimento, true),
            "WDO" => new SugestaoDeContrato(10m, BRABELIX.Data.Domain.FuturoContrato.Dolar, vencimento, true),
            "DOL" => new SugestaoDeContrato(50m, BRABELIX.Data.Domain.FuturoContrato.Dolar, vencimento, true),
            _ => new SugestaoDeContrato(null,
                EhJurosOuCupom(lido.Raiz) ? BRABELIX.Data.Domain.FuturoContrato.Juros : BRABELIX.Data.Domain.FuturoContrato.Outros,
                vencimento, false),
        };
    }

    /// <summary>
    /// Índice e mini-índice vencem na quarta-feira mais próxima do dia 15; dólar e mini-dólar no
    /// primeiro dia do mês. Nos dois casos, se o dia não tiver pregão, passa ao seguinte que tenha.
    /// Para as demais raízes o vencimento fica em branco.
    /// </summary>
    public static string? VencimentoIso(Lido lido)
    {
        switch (lido.Raiz)
        {
            case "WIN":
            case "IND":
            {
                // The date is valid because Ler always gives a month from 1 to 12 and a year from
                // 2000 to 2099.
                var dia = new DateOnly(lido.Ano, lido.Mes, 15);
                // Delta counts days forward from the 15th to the next Wednesday, from 0 to 6.
                // Above 3 the previous Wednesday is nearer. A Saturday 15th gives 4, so the date
                // moves back 3 days to the 12th. A Sunday 15th gives 3 and moves ahead to the
                // 18th. The distances never tie.
                int delta = ((int)DayOfWeek.Wednesday - (int)dia.DayOfWeek + 7) % 7;
                if (delta > 3) dia = dia.AddDays(delta - 7);
                else dia = dia.AddDays(delta);
                while (!BRABELIX.Data.Domain.CodigoDeOpcao.TemPregao(dia)) dia = dia.AddDays(1);
                return dia.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            case "WDO":
            case "DOL":
            {
                var dia = new DateOnly(lido.Ano, lido.Mes, 1);
                while (!BRABELIX.Data.Domain.CodigoDeOpcao.TemPregao(dia)) dia = dia.AddDays(1);
                return dia.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }
        return null;
    }
}

/// <param name="ConferidoNaB3">true quando o multiplicador veio do código de um contrato conhecido</param>
public sealed record SugestaoDeContrato(
    decimal? Multiplicador,
    string Linha,
    string? Vencimento,
    bool ConferidoNaB3)
{
}

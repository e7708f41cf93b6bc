using System.Globalization;
using System.Text.RegularExpressions;

namespace BRABELIX.Data.Domain;

/// <summary>Lê o código B3 de opção sobre ação — <c>PETRA303</c> = raiz PETR, CALL, janeiro.</summary>
/// <remarks>
/// A letra depois da raiz codifica o tipo E o vencimento ao mesmo tempo: <c>A-L</c> é CALL (A=jan ... L=dez),
/// <c>M-X</c> é PUT (M=jan ... X=dez). Depois vêm os dígitos, a semana opcional <c>W1</c>-<c>W5</c> e o sufixo
/// opcional <c>E</c>.
/// </remarks>
public static partial class CodigoDeOpcao
{
    public sealed record Lido(string Raiz, string Tipo, int Mes, string Serie, int? Semana)
    {
        public string Codigo => Raiz + Serie;
    }

    /// <summary>4 letras + 1 letra-mês + 1 a 4 dígitos de série + opcional <c>W1</c>-<c>W5</c> + opcional sufixo <c>E</c>.</summary>
    [GeneratedRegex("^([A-Z]{4})([A-X])(\\d{1,4})(W[1-5])?(E)?$")]
    private static partial Regex Rx();

    public static Lido? Ler(string codigo)
    {
        // A null code is read as empty, so it fails the match and returns null; input is accepted
        // in any case.
        string s = (codigo ?? "").Trim().ToUpperInvariant();
        Match m = Rx().Match(s);
        if (!m.Success)
        {
            return null;
        }

        char letraMes = m.Groups[2].Value[0];
        // The pattern only admits A to X, so the month always comes out between 1 and 12.
        bool call = letraMes <= 'L';
        // For example, 'C' is a March call ('C' - 'A' + 1 = 3) and 'O' is a March put ('O' - 'M' +
        // 1 = 3).
        int mes = call ? letraMes - 'A' + 1 : letraMes - 'M' + 1;

        // A série vai da letra do mês até o fim, sem o sufixo `E` — `PETRA303E` dá série `A303`.
        int fimSerie = s.Length - (m.Groups[5].Success ? 1 : 0);
        // The root is always exactly four letters, so index 4 is the month letter.
        string serie = s[4..fimSerie];
        // For example, "W3" gives week 3.
        int? semana = m.Groups[4].Success ? m.Groups[4].Value[1] - '0' : null;

        return new Lido(m.Groups[1].Value, call ? "call" : "put", mes, serie, semana);
    }

    /// <summary>Há código B3 de opção.</summary>
    public static bool EhOpcao(string codigo) => Ler(codigo) != null;

    /// <summary>Código do ativo-objeto a partir da raiz e da espécie — ON 3, PN 4, PNA 5, PNB 6, UNIT 11.</summary>
    public static string Objeto(string raiz, string especie) => (especie ?? "").Trim().ToUpperInvariant() switch
    {
        "ON" => raiz + "3",
        "PN" => raiz + "4",
        "PNA" => raiz + "5",
        "PNB" => raiz + "6",
        "UNT" or "UNIT" => raiz + "11",
        _ => raiz,
    };

    /// <summary>Sexta-feira da semana pedida no mês (a terceira por padrão), recuando até o dia com pregão.</summary>
    public static DateOnly Vencimento(int ano, int mes, int? semana = null)
    {
        DateOnly d = new(ano, mes, 1);
        while (d.DayOfWeek != DayOfWeek.Friday)
        {
            d = d.AddDays(1);
        }

        // With no week given this adds 14 days, giving the third Friday; W5 adds 28 days.
        d = d.AddDays(7 * ((semana ?? 3) - 1));
        if (d.Month != mes)
        {
            // W5 que cai no mês seguinte — recua uma semana para o mês pedido.
            d = d.AddDays(-7);
        }

        // This walks back, so a holiday Friday expires on the previous trading day.
        while (!TemPregao(d))
        {
            d = d.AddDays(-1);
        }

        return d;
    }

    /// <summary>Dia em que a série deixou de valer, em <c>yyyy-MM-dd</c>.</summary>
    /// <remarks>
    /// Sai do mês/ano do prazo <c>MM/AA</c> quando informado; sem ele, o ano é deduzido para frente a partir da
    /// data do pregão.
    /// </remarks>
    public static string? VencimentoIso(string codigo, string? prazoMmAa, string? dataPregaoIso)
    {
        Lido? lido = Ler(codigo);
        if (lido == null)
        {
            return null;
        }

        int mes;
        int ano;
        int mesPapel = lido.Mes, anoPapel;
        Match p = System.Text.RegularExpressions.Regex.Match(prazoMmAa ?? "", @"^(\d{2})/(\d{2})$");
        // A month outside 01 to 12 is ignored here and falls back to the trade-date branch.
        if (p.Success && int.Parse(p.Groups[1].Value, CultureInfo.InvariantCulture) is >= 1 and <= 12)
        {
            mesPapel = int.Parse(p.Groups[1].Value, CultureInfo.InvariantCulture);
            // The two-digit year is read as 20xx, so "03/25" gives March 2025. This month replaces
            // the one from the ticker letter.
            anoPapel = 2000 + int.Parse(p.Groups[2].Value, CultureInfo.InvariantCulture);
        }
        else if (dataPregaoIso is { Length: >= 7 } && int.TryParse(dataPregaoIso.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out int ano0) && int.TryParse(dataPregaoIso.AsSpan(5, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int mes0))
        {
            // A series month earlier than the trade month belongs to the next year. For example, a
            // February series traded in 2024-11 expires in 2025; the same month stays in the same
            // year.
            anoPapel = mesPapel >= mes0 ? ano0 : ano0 + 1;
        }
        else
        {
            return null;
        }

        mes = mesPapel;
        ano = anoPapel;

        return Vencimento(ano, mes, lido.Semana).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>Dia com pregão na B3: fora fim de semana, feriados nacionais fixos e os móveis da Páscoa.</summary>
    public static bool TemPregao(DateOnly d)
    {
        if (d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
        {
            return false;
        }

        if ((d.Month, d.Day) is (1, 1) or (4, 21) or (5, 1) or (9, 7) or (10, 12) or (11, 2) or (11, 15) or (12, 25))
        {
            return false;
        }

        // November 20 is a holiday only from 2024 on.
        if (d.Year >= 2024 && (d.Month, d.Day) == (11, 20))
        {
            return false;
        }

        DateOnly pascoa = Pascoa(d.Year);
        // The offsets from Easter are Carnival Monday and Tuesday (-48, -47), Good Friday (-2) and
        // Corpus Christi (+60).
        return d != pascoa.AddDays(-48) && d != pascoa.AddDays(-47) && d != pascoa.AddDays(-2) && d != pascoa.AddDays(60);
    }

    /// <summary>
    /// Gregorian Easter Sunday; for 2024 this gives March 31.
    /// </summary>
    private static DateOnly Pascoa(int y)
    {
        int a = y % 19, b = y / 100, c = y % 100, dv = b / 4, e = b % 4, f = (b + 8) / 25, g = (b - f + 1) / 3;
        int h = (19 * a + b - dv - g + 15) % 30, i = c / 4, k = c % 4;
        int l = (32 + 2 * e + 2 * i - h - k) % 7, m = (a + 11 * h + 22 * l) / 451;
        int mes = (h + l - 7 * m + 114) / 31, dia = (h + l - 7 * m + 114) % 31 + 1;
        return new DateOnly(y, mes, dia);
    }
}

namespace BRABELIX.Motores;

/// <summary>
/// Calendário fiscal — o piso de datas sobre o qual as contas de vencimento se apoiam.
///
///  1. VENCIMENTO NO ÚLTIMO DIA ÚTIL — resolve-se o último dia do mês e recua-se até um dia útil
///     (nem sábado, nem domingo, nem feriado nacional).
///  2. SÓ FERIADO NACIONAL. Estadual e municipal ficam fora desta conta.
///  3. Domingo de Páscoa pelo Algoritmo Anônimo de Meeus–Jones–Butcher. Os dias que dependem dele
///     (Carnaval, Sexta-feira da Paixão, Corpus Christi) saem em função dela.
/// </summary>
public static class CalendarioFiscal
{
    /// <summary>
    /// Feriados nacionais fixos, cada um com a norma de onde saiu o dia.
    /// Os móveis (Carnaval, Sexta-feira da Paixão, Corpus Christi) NÃO entram aqui: saem do
    /// Domingo de Páscoa, que é calculado em tempo de execução.
    /// </summary>
    public static readonly IReadOnlyList<(int Mes, int Dia, string Nome, string Fonte)> FeriadosNacionais = new[]
    {
        (1, 1, "Confraternização Universal", "Lei 662/1949, art. 1º (redação da Lei 10.607/2002)"),
        (4, 21, "Tiradentes", "Lei 662/1949, art. 1º (redação da Lei 10.607/2002)"),
        (5, 1, "Dia do Trabalho", "Lei 662/1949, art. 1º (redação da Lei 10.607/2002)"),
        (9, 7, "Independência", "Lei 662/1949, art. 1º (redação da Lei 10.607/2002)"),
        (10, 12, "Nossa Senhora Aparecida", "Lei 6.802/1980, art. 1º"),
        (11, 2, "Finados", "Lei 662/1949, art. 1º (redação da Lei 10.607/2002)"),
        (11, 15, "Proclamação da República", "Lei 662/1949, art. 1º (redação da Lei 10.607/2002)"),
        (11, 20, "Dia Nacional de Zumbi e da Consciência Negra", "Lei 14.759/2023, art. 1º"),
        (12, 25, "Natal", "Lei 662/1949, art. 1º (redação da Lei 10.607/2002)"),
    };

    /// <summary>
    /// Aviso sobre a lacuna dos feriados estaduais e municipais.
    /// </summary>
    public const string AvisoDeFeriadoLocal =
        "O vencimento considera os feriados NACIONAIS previstos em lei federal. " +
        "Feriado estadual ou municipal não entra nesta conta — se a data cair num feriado da sua praça, " +
        "confira o prazo no SICALC da Receita.";

    /// <summary>
    /// Data em que o calendário foi conferido.
    /// </summary>
    public const string LidoEm = "2026-09-22";

    /// <summary>É feriado nacional?</summary>
    public static bool EhFeriadoNacional(DateOnly d) =>
        FeriadosNacionais.Any(f => f.Mes == d.Month && f.Dia == d.Day);

    /// <summary>É dia útil — não é sábado, domingo nem feriado nacional?</summary>
    public static bool EhDiaUtil(DateOnly d) =>
        d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && !EhFeriadoNacional(d);

    /// <summary>Último dia útil do mês.</summary>
    public static DateOnly UltimoDiaUtilDoMes(int ano, int mes)
    {
        // DateTime.DaysInMonth settles leap years, so February of 2028 starts from the 29th; an
        // out-of-range month throws here.
        var d = new DateOnly(ano, mes, DateTime.DaysInMonth(ano, mes));
        while (!EhDiaUtil(d)) d = d.AddDays(-1);
        // The loop always ends: no month is short of weekdays that are free of the fixed holidays.
        return d;
    }

    /// <summary>
    /// Vencimento da DARF do mês <paramref name="mesApuracao"/> de <paramref name="anoApuracao"/> —
    /// o último dia útil do mês SEGUINTE, ou seja, já recua se o fim do mês cair em fim de semana
    /// ou feriado.
    /// </summary>
    public static DateOnly VencimentoDoDarf(int anoApuracao, int mesApuracao)
    {
        // December rolls into January of the next year: December 2025 comes due in January 2026.
        int ano = mesApuracao == 12 ? anoApuracao + 1 : anoApuracao;
        int mes = mesApuracao == 12 ? 1 : mesApuracao + 1;
        // Only fixed national holidays are skipped here; Carnival and the other bank-closed days
        // are left to PagueAte.
        return UltimoDiaUtilDoMes(ano, mes);
    }

    /// <summary>
    /// Dispositivo legal que posiciona o vencimento de cada código de receita.
    /// </summary>
    public static string DispositivoDoVencimento(string? codigoDeReceita) => codigoDeReceita switch
    {
        "6015" => "IN RFB 1.585/2015, art. 56, § 5º",
        "0190" => "Lei 8.383/1991, art. 6º, II",
        "4600" => "Lei 8.981/1995, art. 21, § 1º",
        _ => "Lei 8.981/1995, art. 21, § 1º",
    };

    /// <summary>
    /// Se <paramref name="d"/> é um dia sem atendimento bancário além dos feriados nacionais —
    /// Carnaval, Sexta-feira da Paixão, Corpus Christi e 31/12 — devolve o rótulo do dia.
    /// Devolve <c>null</c> se é dia normal.
    /// </summary>
    public static string? PontoFacultativoOuMunicipal(DateOnly d)
    {
        // Easter is computed once per call; every movable day below is an offset from it within
        // the same year.
        var pascoa = DomingoDePascoa(d.Year);
        // Monday of Carnival is 48 days before Easter; with Easter on 5 April 2026 that is 16
        // February.
        if (d == pascoa.AddDays(-48)) return "segunda-feira de Carnaval";
        if (d == pascoa.AddDays(-47)) return "terça-feira de Carnaval";
        if (d == pascoa.AddDays(-2)) return "Sexta-feira da Paixão";
        // Corpus Christi is Easter plus 60 days, always a Thursday.
        if (d == pascoa.AddDays(60)) return "Corpus Christi";
        // 31 December is checked by date alone, whatever the weekday.
        if (d.Month == 12 && d.Day == 31) return "o último dia do ano, sem atendimento bancário ao público";
        return null;
    }

    /// <summary>
    /// O último dia antes de <paramref name="d"/> em que o banco abre: recua enquanto o dia for
    /// sábado, domingo, feriado nacional ou dia sem atendimento bancário.
    /// </summary>
    public static DateOnly DiaEmQueOBancoAbreAntes(DateOnly d)
    {
        // The step back comes before the first test, so the day passed in is never returned even
        // if the bank opens on it.
        do { d = d.AddDays(-1); }
        while (!EhDiaUtil(d) || PontoFacultativoOuMunicipal(d) is not null);
        return d;
    }

    /// <summary>
    /// Data-limite para o pagamento. Se o vencimento é um dia em que o banco não abre,
    /// antecipa para o dia anterior com banco aberto; senão, é o próprio vencimento.
    /// </summary>
    public static DateOnly PagueAte(DateOnly vencimento) =>
        PontoFacultativoOuMunicipal(vencimento) is not null
            ? DiaEmQueOBancoAbreAntes(vencimento)
            : vencimento;

    /// <summary>
    /// Aviso sobre o vencimento em dia sem banco, ou <c>null</c> se o dia é normal.
    /// </summary>
    public static string? AvisoDoVencimentoEmDiaSemBanco(DateOnly vencimento)
    {
        // Returns null for ordinary days, so callers can show the warning only when there is one.
        var nome = PontoFacultativoOuMunicipal(vencimento);
        if (nome is null) return null;
        return $"Atenção: {vencimento:dd/MM/yyyy} é {nome} — as instituições financeiras não abrem, " +
               $"e isso não muda o prazo legal. Antecipe o pagamento para " +
               $"{DiaEmQueOBancoAbreAntes(vencimento):dd/MM/yyyy}.";
    }

    /// <summary>
    /// Domingo de Páscoa — Algoritmo Anônimo de Meeus-Jones-Butcher, calendário gregoriano.
    /// </summary>
    public static DateOnly DomingoDePascoa(int ano)
    {
        // Integer division throughout; every step relies on truncation, so no line may turn into
        // decimal arithmetic.
        int a = ano % 19;
        int b = ano / 100;
        int c = ano % 100;
        int d = b / 4;
        int e = b % 4;
        int f = (b + 8) / 25;
        int g = (b - f + 1) / 3;
        int h = (19 * a + b - d - g + 15) % 30;
        int i = c / 4;
        int k = c % 4;
        int l = (32 + 2 * e + 2 * i - h - k) % 7;
        int m = (a + 11 * h + 22 * l) / 451;
        // The sum over 31 gives the month (3 or 4) and its remainder gives the day; for 2026 the
        // sum is 128, so it lands on 5 April.
        int mes = (h + l - 7 * m + 114) / 31;
        int dia = ((h + l - 7 * m + 114) % 31) + 1;
        return new DateOnly(ano, mes, dia);
    }
}

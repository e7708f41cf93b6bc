/*
 * Reads the BTG investment-account workbook into an OfxDocument. The «Capa» tab, flattened to
 * text, gives the account and the period by regex. The «Conta Corrente» tab gives one transaction
 * for each row that has a date and a readable amount. Ler reads both tabs by key without testing
 * that they exist, so EhExtratoDaContaInvestimento is the check to pass first. Balance rows are
 * not transactions: «Saldo Final» sets the closing balance, and «Saldo Anterior» is dropped.
 */
using BRABELIX.Import.Ofx;

namespace BRABELIX.Import.Btg;

/// <summary>
/// Extrato de <b>Conta Investimento</b> (<c>.xlsx</c>) do BTG. A planilha tem DUAS abas — «Capa»
/// e «Conta Corrente». A «Capa» dá a conta e o período; a «Conta Corrente», os lançamentos.
/// </summary>
public static class ExtratoBtgXlsx
{
    public const string AbaCapa = "Capa";
    public const string AbaContaCorrente = "Conta Corrente";

    /// A conta CORRENTE do BTG sai por <c>ExtratoBtgXls</c>,
    /// e a de INVESTIMENTO, por aqui.
    public static bool EhExtratoDaContaInvestimento(IReadOnlyDictionary<string, IReadOnlyList<string[]>> abas)
        => abas.ContainsKey(AbaContaCorrente) && TemCapaDoBtg(abas);

    /// A capa traz O TÍTULO do extrato — «Extrato da Conta Investimento».
    public static bool TemCapaDoBtg(IReadOnlyDictionary<string, IReadOnlyList<string[]>> abas)
        => abas.TryGetValue(AbaCapa, out var capa)
        && capa.Any(r => r.Any(c => c.TrimStart()
            .StartsWith("Extrato da Conta Investimento", StringComparison.OrdinalIgnoreCase)));

    public static OfxDocument Ler(IReadOnlyDictionary<string, IReadOnlyList<string[]>> abas, string nomeArquivo)
    {
        var erros = new List<string>();

        // Each Capa row becomes its non-empty cells joined by spaces, one row per line, so a label
        // and its value in separate cells read as one phrase for the regexes below.
        var capa = string.Join("\n", abas[AbaCapa].Select(r => string.Join(" ", r.Where(c => c.Trim().Length > 0))));
        var conta = System.Text.RegularExpressions.Regex.Match(
            capa, @"Conta Controle:\s*(\S+)").Groups[1].Value;
        string? de = null, ate = null;
        var per = System.Text.RegularExpressions.Regex.Match(
            capa, @"Per[íi]odo de (\d{2}/\d{2}/\d{2,4}) a (\d{2}/\d{2}/\d{2,4})");
        if (per.Success)
        {
            de = DataCurta(per.Groups[1].Value);
            ate = DataCurta(per.Groups[2].Value);
        }

        // o cabeçalho da aba «Conta Corrente» — «Data», «Descrição», «Movimentação R$», «Saldo R$».
        var linhas = abas[AbaContaCorrente];
        var h = -1;
        for (var i = 0; i < linhas.Count; i++)
            if (linhas[i].Any(c => c.Trim() == "Data") && linhas[i].Any(c => c.Trim() == "Descrição")
                && linhas[i].Any(c => c.Trim().StartsWith("Movimentação", StringComparison.OrdinalIgnoreCase)))
            { h = i; break; }
        // If no row holds «Data», «Descrição» and a cell starting with «Movimentação», the
        // document comes back with no transactions and a single error.
        if (h < 0) return new OfxDocument("208", conta, "BRL", null, de, ate,
            Array.Empty<OfxTransacao>(), new[] { $"a aba «{AbaContaCorrente}» não tem o cabeçalho «Data · Descrição · Movimentação R$»" });

        // Matches by prefix and takes the first hit, so «Movimentação R$» is found by
        // «Movimentação» and «Saldo R$» by «Saldo».
        int Col(string ini) => Array.FindIndex(linhas[h], c => c.Trim().StartsWith(ini, StringComparison.OrdinalIgnoreCase));
        var cData = Col("Data"); var cDesc = Col("Descrição"); var cMov = Col("Movimentação"); var cSaldo = Col("Saldo");

        decimal? saldoFinal = null;
        var trans = new List<OfxTransacao>();
        var ids = new ExtratoDeArquivo.Contador("btgci");
        for (var i = h + 1; i < linhas.Count; i++)
        {
            var r = linhas[i];
            string C(int k) => k < 0 || k >= r.Length ? "" : r[k].Trim();

            // Runs of whitespace become single spaces, so the «Saldo» prefix tests and the
            // transaction id do not depend on line breaks or doubled spaces inside the cell.
            var desc = System.Text.RegularExpressions.Regex.Replace(C(cDesc), @"\s+", " ");
            if (desc.StartsWith("Saldo Final", StringComparison.OrdinalIgnoreCase))
            { saldoFinal = B3.XlsxMinimo.Numero(C(cSaldo)); continue; }

            var dt = B3.XlsxMinimo.DataIso(C(cData));
            if (dt is null) continue;
            var vlr = B3.XlsxMinimo.Numero(C(cMov));     // «3.000,00» → 3000
            if (vlr is null || desc.StartsWith("Saldo Anterior", StringComparison.OrdinalIgnoreCase)) continue;

            // A zero amount counts as CREDIT. The id comes from the «btgci» counter fed with the
            // date, the upper-cased description and the formatted amount.
            trans.Add(new OfxTransacao(vlr >= 0 ? "CREDIT" : "DEBIT", dt, vlr.Value,
                ids.Id(dt, desc.ToUpperInvariant(), ExtratoDeArquivo.Dinheiro(vlr.Value)), desc));
        }
        if (trans.Count == 0) erros.Add($"nenhum lançamento reconhecido na aba «{AbaContaCorrente}»");

        // An empty account match becomes null, so a Capa without «Conta Controle:» yields no
        // account rather than an empty string.
        return new OfxDocument("208", conta.Length > 0 ? conta : null, "BRL", saldoFinal, de, ate, trans, erros);
    }

    /// <summary>
    /// The period regex admits years of two to four digits, but only «dd/MM/yy» and «dd/MM/yyyy»
    /// parse here; a three-digit year leaves that end of the period null.
    /// </summary>
    private static string? DataCurta(string s)
        => DateTime.TryParseExact(s, new[] { "dd/MM/yy", "dd/MM/yyyy" },
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? ExtratoDeArquivo.Iso(d) : null;
}

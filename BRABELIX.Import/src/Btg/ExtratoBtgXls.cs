using BRABELIX.Import.Ofx;

namespace BRABELIX.Import.Btg;

/// <summary>
/// Extrato de conta (<c>.xls</c>) do BTG — o arquivo antigo, em formato binário do Excel 97. Duas
/// coisas o distinguem do XLSX: os valores vêm como TEXTO («-4341.58») e a data e a hora
/// moram na MESMA coluna, separadas por um espaço («23/01/2025 18:37»). Vai pela
/// <see cref="ExtratoDeArquivo"/>, junto com os outros.
/// </summary>
public static class ExtratoBtgXls
{
    /// <summary>
    /// Reconhece o extrato: o cabeçalho «Data e hora · Valor» e o título «Extrato de conta corrente».
    /// </summary>
    public static bool EhExtrato(IReadOnlyList<string[]> linhas)
        => Cabecalho(linhas) >= 0 && linhas.Any(r => r.Any(c => c.TrimStart()
            .StartsWith("Extrato de conta corrente", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Returns the first row that has both a «Data e hora» cell and a «Valor» cell, or -1 when none
    /// does; both Ler and EhExtrato rely on that -1.
    /// </summary>
    private static int Cabecalho(IReadOnlyList<string[]> linhas)
    {
        for (var i = 0; i < linhas.Count; i++)
            if (linhas[i].Any(c => c.Trim() == "Data e hora") && linhas[i].Any(c => c.Trim() == "Valor"))
                return i;
        return -1;
    }

    /// <summary>
    /// Daily balance rows sit between the entries and would be imported as money without this
    /// check, so both accented and unaccented spellings are matched.
    /// </summary>
    private static bool EhSaldoDiario(string s)
        => s.Equals("Saldo Diário", StringComparison.OrdinalIgnoreCase)
        || s.Equals("Saldo Diario", StringComparison.OrdinalIgnoreCase);  // e a versão SEM acento

    /// <summary>
    /// Callers are expected to check EhExtrato first: with no header row, h is -1 and Col would
    /// index linhas[-1] and throw.
    /// </summary>
    public static OfxDocument Ler(IReadOnlyList<string[]> linhas, string nomeArquivo)
    {
        var erros = new List<string>();

        // The header row splits the sheet: labelled fields are searched above it, entries are read
        // below it.
        var h = Cabecalho(linhas);
        var cData = Col("Data e hora");
        var cCat = Col("Categoria");
        var cTrans = Col("Transação");
        var cDesc = Col("Descrição");
        var cValor = Col("Valor");

        var conta = Rotulado("Conta:");
        // Null when the «Saldo atual:» label is absent or its value is unreadable; the document
        // then carries no closing balance.
        var saldoAtual = B3.XlsxMinimo.Numero(Rotulado("Saldo atual:"));

        // Período: «23/01/2025 a 14/06/2026».
        string? de = null, ate = null;
        var per = System.Text.RegularExpressions.Regex.Match(
            Rotulado("Período do extrato:") ?? "", @"(\d{2}/\d{2}/\d{4}) a (\d{2}/\d{2}/\d{4})");
        if (per.Success)
        {
            de = B3.XlsxMinimo.DataIso(per.Groups[1].Value);
            ate = B3.XlsxMinimo.DataIso(per.Groups[2].Value);
        }

        var trans = new List<OfxTransacao>();
        var ids = new ExtratoDeArquivo.Contador("btgcc");
        for (var i = h + 1; i < linhas.Count; i++)
        {
            var r = linhas[i];
            // Short rows and missing columns (index -1) read as an empty cell, never as an
            // exception.
            string C(int c) => c < 0 || c >= r.Length ? "" : r[c].Trim();

            var dataVlr = C(cData);   // «23/01/2025 18:37» — a data dos MOVIMENTOS
            // Only the first ten characters are the date; «23/01/2025 18:37» gives «23/01/2025»,
            // and shorter text cannot hold a full date.
            if (dataVlr.Length < 10) continue;
            var dt = B3.XlsxMinimo.DataIso(dataVlr[..10]);
            if (dt is null) continue;

            var cat = C(cCat); var tipoT = C(cTrans); var desc = C(cDesc);
            // The marker may land in any of the three text columns, so all three are tested.
            if (EhSaldoDiario(cat) || EhSaldoDiario(tipoT) || EhSaldoDiario(desc)) continue;

            var vlr = B3.XlsxMinimo.Numero(C(cValor));   // «-4341.58»
            // An unreadable amount is reported with its 1-based row number and the row is skipped,
            // so one bad cell does not stop the import.
            if (vlr is null) { erros.Add($"linha {i + 1}: valor ilegível «{C(cValor)}»"); continue; }

            // o memo junta o tipo da transação e a descrição.
            var memo = desc.Length > 0 && !desc.Equals(tipoT, StringComparison.OrdinalIgnoreCase)
                ? tipoT + " - " + desc : tipoT.Length > 0 ? tipoT : desc;

            // Zero counts as a credit. The id key includes the full date-and-time text, so two
            // equal entries on the same day at different times keep distinct ids.
            trans.Add(new OfxTransacao(vlr >= 0 ? "CREDIT" : "DEBIT", dt, vlr.Value,
                ids.Id(dt, dataVlr, memo.ToUpperInvariant(), ExtratoDeArquivo.Dinheiro(vlr.Value)), memo));
        }
        // An empty result is still returned as a document, with the error explaining why.
        if (trans.Count == 0) erros.Add("nenhum lançamento reconhecido no extrato");

        return new OfxDocument("208", conta, "BRL", saldoAtual, de, ate, trans, erros);

        int Col(string nome) => Array.FindIndex(linhas[h], c => c.Trim().Equals(nome, StringComparison.OrdinalIgnoreCase));

        string? Rotulado(string rotulo)
        {
            // Only rows above the header are searched; the value is the first non-blank cell to
            // the right of the label on the same row.
            foreach (var r in linhas.Take(h))
            {
                var c = Array.FindIndex(r, x => x.Trim().Equals(rotulo, StringComparison.OrdinalIgnoreCase));
                if (c >= 0) for (var j = c + 1; j < r.Length; j++)
                        if (r[j].Trim().Length > 0) return r[j].Trim();
            }
            return null;
        }
    }
}

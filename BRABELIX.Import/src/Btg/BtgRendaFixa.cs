using System.Text.RegularExpressions;
using BRABELIX.Import.B3;

namespace BRABELIX.Import.Btg;

/// <summary>
/// Renda fixa e previdência do extrato consolidado do BTG — as **abas próprias**
/// «Renda Fixa» e «Previdência Individual» do XLSX.
///
/// Cada aba traz <b>blocos por tipo</b>: a linha «Movimentação > CDB», seguida do
/// cabeçalho (Data, Quant, Preço, IR, Valor Liquido, Transação) e das
/// movimentações do bloco — uma por linha, TODAS com data. O que vale:
/// <list type="bullet">
///   <item>«Compra definitiva»/«Contribuição»: aplicação — o <b>Valor Bruto</b> é o
///     dinheiro que <i>saiu do caixa</i>;</item>
///   <item>«Venda definitiva»/«Venda» (resgate), «Vencimento»: o <b>Valor Bruto</b>
///     é o resgate; o <b>IR</b> é o imposto do resgate — vira uma despesa
///     <i>na mesma aplicação</i>;</item>
///   <item>os bloqueios (Caução, Desvinculação) são movimento do <i>recibo</i>, não da
///     aplicação: não mexem no caixa e ficam fora com o motivo;</item>
///   <item>a taxa de custódia fica fora: já é linha da conta.</item>
/// </list>
/// </summary>
public static class BtgRendaFixa
{
    public const string AbaRendaFixa = "Renda Fixa";
    public const string AbaPrevidencia = "Previdência Individual";

    public static bool TemAbas(IReadOnlyDictionary<string, IReadOnlyList<string[]>> abas)
        => abas.ContainsKey(AbaRendaFixa) || abas.ContainsKey(AbaPrevidencia);

    /// <summary>O tipo da aplicação pela linha «Movimentação &gt; CDB».</summary>
    public static string TipoDoBloco(string bloco)
    {
        var b = bloco.ToUpperInvariant();
        // The order of these checks is the precedence when a block name matches more than one
        // type: the first hit wins, and anything unmatched falls back to "outro".
        if (b.Contains("CDB")) return "cdb";
        if (b.Contains("LCA")) return "lca";
        if (b.Contains("LCI")) return "lci";
        if (b.Contains("TESOURO")) return "tesouro";
        if (b.Contains("RDB")) return "rdb";
        return "outro";
    }

    public static IReadOnlyList<LinhaB3> Ler(IReadOnlyDictionary<string, IReadOnlyList<string[]>> abas, List<string> erros)
    {
        var saida = new List<LinhaB3>();
        var ids = new ExtratoDeArquivo.Contador("btgrf");
        // Both tabs share one id counter, so ids keep counting across fixed income and pension
        // instead of restarting in each tab.
        if (abas.TryGetValue(AbaRendaFixa, out var rf)) LerAba(rf, false, saida, ids, erros);
        if (abas.TryGetValue(AbaPrevidencia, out var pv)) LerAba(pv, true, saida, ids, erros);
        return saida;
    }

    private static readonly Regex RxBloco = new(@"^Movimenta[cç][aã]o\s*>\s*(.+)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static void LerAba(IReadOnlyList<string[]> linhas, bool previdencia, List<LinhaB3> saida,
        ExtratoDeArquivo.Contador ids, List<string> erros)
    {
        // The header is cleared at every new block, so rows are read only after the block's own
        // "Data … Transação" header; rows before any block or header are skipped silently.
        string[]? cab = null;
        var bloco = "";
        for (var i = 0; i < linhas.Count; i++)
        {
            var r = linhas[i];
            // Blank cells are dropped only to classify the row; values are still read by column
            // position from the raw row r, so the cells must stay aligned with the header.
            var celulas = r.Where(c => c.Trim().Length > 0).Select(c => c.Trim()).ToList();
            if (celulas.Count == 0) continue;
            if (celulas.Count == 1)
            {
                var m = RxBloco.Match(celulas[0]);
                if (m.Success) { bloco = m.Groups[1].Value.Trim(); cab = null; continue; }
            }
            if (celulas[0] == "Data" && celulas.Contains("Transação")) { cab = r; continue; }
            if (cab is null || bloco.Length == 0) continue;

            string Val(string[] inicios)
            {
                // Columns are matched by name prefix, so the first header starting with a given
                // prefix wins; "IR" would also match a later column whose name starts with "IR". A
                // missing column, or a row shorter than the header, yields "".
                var k = Array.FindIndex(cab, c => inicios.Any(i => c.Trim().StartsWith(i, StringComparison.OrdinalIgnoreCase)));
                return k < 0 || k >= r.Length ? "" : r[k].Trim();
            }

            var data = XlsxMinimo.DataIso(Val(["Data"]));
            if (data is null) continue;
            // Runs of whitespace are collapsed before the transaction is compared, so a name the
            // sheet splits across lines still matches the exact forms below.
            var transacao = System.Text.RegularExpressions.Regex.Replace(Val(["Transação"]), @"\s+", " ").Trim();
            if (transacao.Length == 0) continue;
            var emissor = Val(["Emissor"]);
            // Pension lines are named by block ("Previdência " + block); fixed income prefers the
            // issuer and falls back to the block name when the issuer is empty.
            var produto = previdencia ? "Previdência " + bloco : emissor.Length > 0 ? emissor : bloco;
            var qtd = XlsxMinimo.Numero(Val(["Quant", "Qtde"]));
            var preco = XlsxMinimo.Numero(Val(["Preço", "Valor da Cota"]));
            var bruto = XlsxMinimo.Numero(Val(["Valor Bruto"]));
            var ir = XlsxMinimo.Numero(Val(["IR"]));
            var liquido = XlsxMinimo.Numero(Val(["Valor Liquido", "Valor Líquido"]));
            var t = transacao.ToUpperInvariant();
            var movimentacao = (previdencia ? "Previdência" : "Renda fixa") + " · " + transacao;
            var tipo = TipoDoBloco(bloco);

            // Only a contribution is a debit; a redemption, withheld tax and every skipped line
            // are marked as credits. The id folds in the suffix, so the redemption and its tax
            // line from one row get different ids.
            LinhaB3 Linha(DestinoB3 destino, decimal valor, string motivo, string sufixo) => new(
                data, destino == DestinoB3.AporteAplicacao ? "Debito" : "Credito", movimentacao, produto, produto, "BTG Pactual",
                qtd, preco, valor, destino, motivo,
                ids.Id(data, t, produto, qtd.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture),
                    valor.ToString(System.Globalization.CultureInfo.InvariantCulture), sufixo), i)
                { TipoDaAplicacao = tipo, EhPrevidencia = previdencia };

            if (t is "COMPRA" or "COMPRA DEFINITIVA" || t.StartsWith("CONTRIBUI"))
            {
                // A purchase with no positive gross amount is still emitted, but skipped with a
                // reason and a value of zero, so the row stays visible.
                if (bruto is null or <= 0m) { saida.Add(Linha(DestinoB3.Ignorado, 0m, "aporte sem valor bruto", "fora")); continue; }
                saida.Add(Linha(DestinoB3.AporteAplicacao, bruto.Value, "", "aporte"));
            }
            else if (t is "VENDA DEFINITIVA" or "VENDA" || t.StartsWith("VENCIMENTO") || t.StartsWith("RESGATE"))
            {
                if (bruto is null or <= 0m) { saida.Add(Linha(DestinoB3.Ignorado, 0m, "resgate sem valor bruto", "fora")); continue; }
                saida.Add(Linha(DestinoB3.ResgateAplicacao, bruto.Value, "", "resgate"));
                // The tax line is added only when IR is strictly positive; a missing or zero IR
                // gives the redemption line alone.
                if (ir is > 0m)
                    // IR do resgate → despesa na MESMA aplicação
                    saida.Add(Linha(DestinoB3.IrAplicacao, ir.Value, "", "ir"));
            }
            else if (t.StartsWith("TAXA DE CUST"))
                saida.Add(Linha(DestinoB3.Ignorado, bruto ?? liquido ?? 0m,
                    "taxa de custódia: já é linha da conta (categorizável); a aplicação não a registra", "fora"));
            else if (t.Contains("CAU") || t.Contains("DESVINCUL"))
                // bloqueio/caução do RECIBO: não mexe no caixa nem na aplicação financeira
                saida.Add(Linha(DestinoB3.Ignorado, bruto ?? 0m,
                    "caução/desvinculação: não é movimento da aplicação", "fora"));
            else
                saida.Add(Linha(DestinoB3.Ignorado, bruto ?? 0m,
                    $"«{transacao}»: o BRABELIX não importa este movimento de renda fixa", "fora"));
        }
        // saida is shared across both tabs, so this fires only while no tab has produced any line:
        // an empty pension tab read after a non-empty fixed-income tab is not reported.
        if (saida.Count == 0)
            erros.Add(previdencia ? "a aba «Previdência Individual» não tem movimentações"
                                  : "a aba «Renda Fixa» não tem movimentações");
    }
}

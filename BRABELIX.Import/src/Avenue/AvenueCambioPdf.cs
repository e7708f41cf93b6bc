using System.Text.RegularExpressions;
using BRABELIX.Import.Pdf;

namespace BRABELIX.Import.Avenue;

/// <summary>Lê os PDFs de RECIBO DE CÂMBIO mandados pelo cliente.
/// EhRecibo procura o recibo pelo que ele traz, não só pelo título.</summary>
public static class AvenueCambioPdf
{
    public static bool EhRecibo(IReadOnlyList<LinhaDeTexto> linhas) =>
        linhas.Any(l => l.Colunas.Any(c => c.Texto.Trim() == "Recibo de Câmbio"))
        && linhas.Any(l => l.Contem("Tipo de Contrato"))
        && linhas.Any(l => l.Contem("Taxa Cambial"));

    /// <summary>Os recibos vêm de um formulário em que o rótulo fica num quadro e o valor, num retângulo logo
    /// abaixo dele. Em vez de escrever coordenadas que podem mudar, leio o par pela posição: o valor que está
    /// na mesma coluna do rótulo.</summary>
    public static ReciboCambioAvenue? Ler(string nomeArquivo, IReadOnlyList<LinhaDeTexto> linhas, List<string> erros)
    {
        // The contract number sits in the column right after the title on the same line; only an
        // all-digit cell counts, so a missing number leaves it null without failing the read.
        string? numero = null;
        foreach (var l in linhas)
        {
            var i = IndiceDe(l, "Recibo de Câmbio");
            if (i >= 0 && i + 1 < l.Colunas.Count && Regex.IsMatch(l.Colunas[i + 1].Texto.Trim(), @"^\d+$"))
            {
                numero = l.Colunas[i + 1].Texto.Trim();
                break;
            }
        }

        var tipo = Abaixo(linhas, "Tipo de Contrato");
        var data = Abaixo(linhas, "Data");
        var moedaEstrangeira = Moeda(Abaixo(linhas, "Valor em Moeda Estrangeira"));
        var moedaNacional = Moeda(Abaixo(linhas, "Valor em Moeda Nacional"));
        var taxa = Taxa(Abaixo(linhas, "Taxa Cambial"));
        // Both labels are tried because the form may print them with or without the trailing
        // asterisk; the starred form wins when both exist.
        var vet = Taxa(Abaixo(linhas, "Valor Efetivo Total (VET)*") ?? Abaixo(linhas, "Valor Efetivo Total (VET)"));
        var liquidacao = Iso(Abaixo(linhas, "Liquidação até"));
        var natureza = Abaixo(linhas, "Código da Natureza");
        var descricao = Abaixo(linhas, "Descrição da Natureza do Fato");
        var pagador = Abaixo(linhas, "Pagador ou Recebedor no Exterior*") ?? Abaixo(linhas, "Pagador ou Recebedor no Exterior");

        var dataIso = Iso(data);
        // Contract type is checked first because CompraDeDolar depends on it; any other value
        // rejects the receipt.
        if (tipo is not ("Venda" or "Compra"))
        {
            erros.Add($"{nomeArquivo}: o recibo de câmbio não diz o tipo do contrato (Venda ou Compra)");
            return null;
        }
        // VET, settlement date, nature and payer are optional; only date, both amounts and the
        // rate are required.
        if (dataIso is null || moedaEstrangeira is null || moedaNacional is null || taxa is null)
        {
            erros.Add($"{nomeArquivo}: o recibo de câmbio não traz a data, os valores ou a taxa legíveis");
            return null;
        }
        return new ReciboCambioAvenue(numero, tipo, dataIso, liquidacao,
            moedaEstrangeira.Value, moedaNacional.Value, taxa.Value, vet, natureza, descricao, pagador, nomeArquivo);
    }

    private static int IndiceDe(LinhaDeTexto l, string rotulo)
    {
        for (var i = 0; i < l.Colunas.Count; i++)
            if (l.Colunas[i].Texto.Trim() == rotulo) return i;
        return -1;
    }

    /// <summary>O valor que fica embaixo de um rótulo — procurando na mesma coluna, não na mesma linha.</summary>
    private static string? Abaixo(IReadOnlyList<LinhaDeTexto> linhas, string rotulo)
    {
        for (var i = 0; i < linhas.Count; i++)
        {
            var col = IndiceDe(linhas[i], rotulo);
            if (col < 0) continue;
            // Only the label's own x is compared, so a value is found when its left edge lies
            // within 12 units of the label's, and only on the same page within 30 units below.
            var x = linhas[i].Colunas[col].X;
            // as linhas descem; o valor está nas primeiras abaixo do rótulo, alinhado pela coluna
            for (var j = i + 1; j < linhas.Count && linhas[j].Pagina == linhas[i].Pagina
                                                  && linhas[i].Y - linhas[j].Y <= 30; j++)
            {
                // The first non-blank cell in the nearest line below wins, so a closer
                // neighbouring text shadows a lower value.
                foreach (var (cx, texto) in linhas[j].Colunas)
                    if (Math.Abs(cx - x) <= 12 && texto.Trim().Length > 0)
                        return texto.Trim();
            }
        }
        return null;
    }

    private static decimal? Moeda(string? t)
    {
        var m = t is null ? null : RxMoeda.Match(t);
        return m is { Success: true } ? LeituraDoPdf.Br(m.Groups[1].Value) : null;
    }

    private static decimal? Taxa(string? t) =>
        t is not null && RxTaxa.IsMatch(t) ? LeituraDoPdf.Br(t) : null;

    private static string? Iso(string? t)
    {
        var m = t is null ? null : RxData.Match(t);   // "13/04/2026"
        return m is { Success: true } ? LeituraDoPdf.DataIso(m.Groups[3].Value, m.Groups[2].Value, m.Groups[1].Value) : null;
    }

    private static readonly Regex RxData = new(@"^(\d{2})/(\d{2})/(\d{4})$", RegexOptions.Compiled);
    /// <summary>
    /// Amounts must carry a US$ or R$ prefix and Brazilian grouping, e.g. "US$ 1.234,56" gives
    /// 1234,56.
    /// </summary>
    private static readonly Regex RxMoeda = new(@"(?:US\$|R\$)\s*(\d{1,3}(?:\.\d{3})*,\d{2})", RegexOptions.Compiled);
    /// <summary>
    /// Rates need a comma and 2 to 8 decimals, so a bare integer is not read as a rate.
    /// </summary>
    private static readonly Regex RxTaxa = new(@"^\d+,\d{2,8}$", RegexOptions.Compiled);
}

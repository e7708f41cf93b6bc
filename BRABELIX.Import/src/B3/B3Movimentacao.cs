using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BRABELIX.Import.B3;

/// <summary>
/// <para>
/// A movimentação que a própria B3 entrega no extrato — <c>movimentacao.xlsx</c>. Colunas:
/// «Entrada/Saída», «Data», «Movimentação», «Produto», «Instituição», «Quantidade», «Preço
/// unitário», «Valor da Operação».
/// </para>
/// <para>
/// O sinal está na coluna «Entrada/Saída»: <b>Credito</b> é compra, <b>Debito</b> é venda.
/// </para>
/// </summary>
public static class B3Movimentacao
{
    /// <summary>As 8 colunas do cabeçalho do extrato da B3.</summary>
    public static bool EhMovimentacao(string[] cabecalho) =>
        cabecalho.Length >= 8
        && cabecalho[0].Trim() == "Entrada/Saída"
        && cabecalho[2].Trim() == "Movimentação";

    /// <summary>As 7 colunas do cabeçalho dos proventos (o «.xlsx» de <c>Investidor › Proventos › Proventos Recebidos</c>).</summary>
    public static bool EhProventos(string[] cabecalho) =>
        cabecalho.Length >= 7
        && cabecalho[0].Trim() == "Produto"
        && cabecalho[2].Trim() == "Tipo de Evento";

    public static IReadOnlyList<LinhaB3> Ler(
        IReadOnlyList<string[]> linhas, List<string> erros)
    {
        // An empty list has no header, so nothing can be detected; the error is recorded and an
        // empty result returned.
        if (linhas.Count == 0) { erros.Add("planilha vazia"); return []; }
        var cabecalho = linhas[0];
        // The movement layout is tested first; a header matching neither layout yields an error
        // and no rows.
        if (EhMovimentacao(cabecalho)) return LerMovimentacao(linhas, erros);
        if (EhProventos(cabecalho)) return LerProventos(linhas, erros);
        erros.Add(
            "não é a planilha «Movimentação» nem «Proventos Recebidos» da B3 " +
            $"(cabeçalho «{string.Join(" · ", cabecalho.Take(4))}»)");
        return [];
    }

    /// <summary>
    /// A planilha «Movimentação» — os aportes e resgates. A coluna «Entrada/Saída» diz se entrou
    /// ou saiu dinheiro, e «Movimentação» diz o quê.
    /// </summary>
    private static IReadOnlyList<LinhaB3> LerMovimentacao(
        IReadOnlyList<string[]> linhas, List<string> erros)
    {
        var saida = new List<LinhaB3>();
        for (var i = 1; i < linhas.Count; i++)
        {
            var c = linhas[i];
            // Fully blank rows, such as trailing ones, are skipped silently.
            if (c.All(string.IsNullOrWhiteSpace)) continue;
            // Rows shorter than the header are reported and skipped rather than read out of range.
            if (c.Length < 8) { erros.Add($"linha {i + 1}: {c.Length} colunas"); continue; }

            var data = XlsxMinimo.DataIso(c[1]);
            // A row whose date cell is blank is skipped without an error, while a filled but
            // unreadable date is reported.
            if (data is null && string.IsNullOrWhiteSpace(c[1])) continue;
            if (data is null) { erros.Add($"linha {i + 1}: data ilegível «{c[1]}»"); continue; }

            var entradaSaida = c[0].Trim();
            var movimentacao = c[2].Trim();
            var produto = c[3].Trim();
            var instituicao = c[4].Trim();
            var qtd = XlsxMinimo.Numero(c[5]);
            var preco = XlsxMinimo.Numero(c[6]);
            var valor = XlsxMinimo.Numero(c[7]);

            var ticker = TickerDe(produto);
            var (destino, motivo) = Classificar(entradaSaida, movimentacao, produto, ticker, qtd, preco, valor);
            saida.Add(new LinhaB3(
                data, entradaSaida, movimentacao, produto, ticker, instituicao, qtd, preco, valor,
                destino, motivo,
                Id("mov", data, entradaSaida, movimentacao, produto, c[5], c[6], c[7]), i));
        }
        return saida;
    }

    /// <summary>
    /// A planilha «Proventos Recebidos» — dividendos, JCP e rendimentos.
    /// </summary>
    private static IReadOnlyList<LinhaB3> LerProventos(
        IReadOnlyList<string[]> linhas, List<string> erros)
    {
        var saida = new List<LinhaB3>();
        for (var i = 1; i < linhas.Count; i++)
        {
            var c = linhas[i];
            if (c.All(string.IsNullOrWhiteSpace)) continue;
            if (c.Length < 7) { erros.Add($"linha {i + 1}: {c.Length} colunas"); continue; }

            var data = XlsxMinimo.DataIso(c[1]);
            if (data is null && string.IsNullOrWhiteSpace(c[1])) continue;
            if (data is null) { erros.Add($"linha {i + 1}: data ilegível «{c[1]}»"); continue; }

            var produto = c[0].Trim();
            var tipo = c[2].Trim();
            var instituicao = c[3].Trim();
            var qtd = XlsxMinimo.Numero(c[4]);
            var preco = XlsxMinimo.Numero(c[5]);
            var valor = XlsxMinimo.Numero(c[6]);
            var ticker = TickerDe(produto);
            // A payout always counts as money in, so "Credito" is fixed here both for
            // classification and for the identifier.
            var (destino, motivo) = Classificar("Credito", tipo, produto, ticker, qtd, preco, valor);
            saida.Add(new LinhaB3(
                data, "Credito", tipo, produto, ticker, instituicao, qtd, preco, valor,
                destino, motivo,
                Id("prov", data, "Credito", tipo, produto, c[4], c[5], c[6]), i));
        }
        return saida;
    }

    /// <summary>
    /// <c>ITSA4 - ITAUSA S.A. - PN N2</c> → <c>ITSA4</c>; <c>TAEE11F</c> (fracionário) →
    /// <c>TAEE11</c>. O que não tem cara de ticker fica como veio.
    /// </summary>
    public static string TickerDe(string produto)
    {
        // Only the text before the first " - " is taken and upper-cased, so "itsa4 - ITAUSA S.A. -
        // PN N2" and "ITSA4" give the same ticker "ITSA4"; a produto with no " - " is used whole.
        var primeiro = produto.Split(" - ")[0].Trim().ToUpperInvariant();
        var fracionario = RxFracionario.Match(primeiro);
        return fracionario.Success ? fracionario.Groups[1].Value : primeiro;
    }

    /// <summary>Alíquota do JCP — 15%, sobre o valor bruto.</summary>
    public const decimal AliquotaJcp = 0.15m;

    /// <summary>
    /// O destino de cada movimentação. O que não é ativo do BRABELIX fica de fora, com o motivo.
    /// </summary>
    private static (DestinoB3 Destino, string Motivo) Classificar(
        string es, string mov, string produto, string ticker,
        decimal? qtd, decimal? preco, decimal? valor)
    {
        // Opção de compra/venda — vem pela nota de corretagem da opção.
        if (produto.StartsWith("Opção de", StringComparison.OrdinalIgnoreCase)
            || produto.StartsWith("Opcao de", StringComparison.OrdinalIgnoreCase))
            return (DestinoB3.Ignorado,
                "opção: importe a nota de corretagem da opção (o PDF da corretora) — é ela que traz a série, o prêmio, os custos e o vencimento");

        // Renda fixa — títulos e CDB. Não é ativo do BRABELIX.
        if (produto.StartsWith("Tesouro", StringComparison.OrdinalIgnoreCase)
            || produto.StartsWith("CDB", StringComparison.OrdinalIgnoreCase)
            || produto.StartsWith("LCA", StringComparison.OrdinalIgnoreCase)
            || produto.StartsWith("LCI", StringComparison.OrdinalIgnoreCase)
            || produto.StartsWith("CRA", StringComparison.OrdinalIgnoreCase)
            || produto.StartsWith("CRI", StringComparison.OrdinalIgnoreCase)
            || produto.StartsWith("Debênture", StringComparison.OrdinalIgnoreCase)
            || produto.StartsWith("Debenture", StringComparison.OrdinalIgnoreCase))
            return (DestinoB3.Ignorado,
                "renda fixa: lance em Investimentos › Aplicações");

        // The match on mov is exact and case-sensitive, so any other spelling falls to the default
        // and is ignored with a reason.
        switch (mov)
        {
            case "Transferência - Liquidação":
                // Sem quantidade, não há o que registrar.
                if (qtd is null or <= 0 || preco is null || valor is null)
                    return (DestinoB3.Ignorado, "liquidação sem quantidade, preço ou valor");
                // Any value that does not start with "Cred", including an empty one, is taken as a
                // sale.
                return es.StartsWith("Cred", StringComparison.OrdinalIgnoreCase) ? (DestinoB3.Compra, "") : (DestinoB3.Venda, "");
            case "Dividendo":
                // A missing, zero or negative value is ignored rather than recorded as a payout.
                return valor is > 0 ? (DestinoB3.Dividendo, "") : (DestinoB3.Ignorado, "dividendo sem valor");
            case "Juros Sobre Capital Próprio":
                return valor is > 0 ? (DestinoB3.Jcp, "") : (DestinoB3.Ignorado, "JCP sem valor");
            case "Rendimento":
                return valor is > 0 ? (DestinoB3.Rendimento, "") : (DestinoB3.Ignorado, "rendimento sem valor");
            default:
                return (DestinoB3.Ignorado, MotivoDeFora(mov));
        }
    }

    /// <summary>
    /// O motivo de cada movimentação de ativo que não vai para o arquivo, em linguagem de quem
    /// confere o resultado — é ele que diz o que fazer depois, não a tabela do destino.
    /// </summary>
    private static string MotivoDeFora(string mov)
    {
        var m = mov.Trim();

        // Stock splits, reverse splits and bonus shares get a reason telling the user to record a
        // corporate event by hand.
        if (m.StartsWith("Desdobro", StringComparison.OrdinalIgnoreCase)
            || m.StartsWith("Grupamento", StringComparison.OrdinalIgnoreCase)
            || m.StartsWith("Bonificação", StringComparison.OrdinalIgnoreCase)
            || m.StartsWith("Bonificacao", StringComparison.OrdinalIgnoreCase))
            return $"«{mov}»: o BRABELIX não importa este movimento da B3. A quantidade e o preço "
                + "médio do ativo ficam errados até você registrar o evento em Investimentos › "
                + "Operações (compra/venda), na aba Evento corporativo";

        // Prefix match: "Fração" already covers "Fração em Ativos", and the unaccented spellings
        // are listed because both forms occur.
        foreach (var raiz in new[] { "Fração", "Fracao", "Leilão de Fração", "Leilao de Fracao",
                     "Direito", "Cessão de Direitos", "Cessao de Direitos",
                     "Amortização", "Amortizacao", "Reembolso" })
            if (m.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                return $"«{mov}»: o BRABELIX não importa este movimento da B3 e ainda não tem "
                    + "evento para ele. A quantidade, o preço médio e o ganho da venda do ativo "
                    + "não o consideram: confira no informe da corretora";

        // Any other movement is ignored with a generic reason.
        return $"«{mov}»: o BRABELIX não importa este movimento da B3";
    }

    /// <summary>
    /// <c>TAEE11F</c> → <c>TAEE11</c> — o fracionário é o mesmo ativo.
    /// </summary>
    private static readonly Regex RxFracionario =
        new(@"^([A-Z]{4}\d{1,2})F$", RegexOptions.Compiled);

    /// <summary>
    /// Identificador estável da linha — o SHA-256 das partes, nos primeiros 8 bytes.
    /// </summary>
    private static string Id(params string[] partes)
    {
        // Null parts become empty and every part is trimmed before joining with "|", so stray
        // spaces in a cell do not change the identifier of a row.
        var texto = string.Join("|", partes.Select(p => (p ?? "").Trim()));
        // Only the first 8 bytes of the SHA-256 digest are kept, giving 16 lowercase hex
        // characters after "b3:", for example "b3:" plus 16 hex digits.
        return "b3:" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(texto)), 0, 8).ToLowerInvariant();
    }
}

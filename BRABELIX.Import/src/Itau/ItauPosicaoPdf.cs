using System.Globalization;
using System.Text.RegularExpressions;
using BRABELIX.Import.B3;
using BRABELIX.Import.Btg;
using BRABELIX.Import.Pdf;

namespace BRABELIX.Import.Itau;

/// <summary>
/// Posição de investimentos do Itaú em PDF, nas três versões do documento.
/// </summary>
/// <remarks>
/// <para>①POSICAO_AUTO A posição consolidada: a data de referência vem no
/// texto da página e o quadro de ativos traz principal, rendimento, saldo
/// bruto e saldo líquido.</para>
/// <para>②FUNDOS_EXTRATO_CONSOLIDADOS Fundos agrupados, com saldo bruto e
/// rendimento por fundo, conferidos com o total da posição.</para>
/// <para>③FUNDOS_EXTRATOS_INDIVIDUAIS Um PDF por fundo, com quantidade de
/// cotas, cotação das cotas e saldo bruto, que amarram entre si.</para>
/// </remarks>
public static class ItauPosicaoPdf
{
    /// <summary>Se o texto é uma das três versões da posição.</summary>
    public static bool EhPosicao(IReadOnlyList<LinhaDeTexto> linhas) => Desenho(linhas) != 0;

    /// <summary>Qual das três versões é, ou 0 quando nenhuma das três é.</summary>
    private static int Desenho(IReadOnlyList<LinhaDeTexto> linhas)
    {
        // The layouts are tested in this order, so a text matching more than one is taken as the
        // first that fits.
        if (linhas.Any(l => l.Contem("Posição Consolidada de Investimentos"))
            && linhas.Any(l => RxReferencia.IsMatch(l.Texto))
            && linhas.Any(l => l.Contem("Banco Itaú")))
            return 1;
        if (linhas.Any(l => l.Colunas.Any(c => c.Texto.Trim() == "Posição consolidada dos fundos"))
            && linhas.Any(l => l.Contem("Itaú")))
            return 2;
        if (linhas.Any(l => l.Colunas.Any(c => c.Texto.Trim() == "Extrato de Fundos"))
            && linhas.Any(l => l.Contem("Itaú"))
            && linhas.Any(l => l.Colunas.Any(c => c.Texto.Trim().StartsWith("Fundo: ", StringComparison.Ordinal))))
            return 3;
        return 0;
    }

    /// <remarks>
    /// Um número no formato brasileiro, com até dez casas decimais, ou
    /// null quando a célula não é só isso.
    /// </remarks>
    private static decimal? Numero(string t)
    {
        Match m = Regex.Match(t.Trim(), @"^(\d{1,3}(?:\.\d{3})*),(\d{1,10})$");
        return m.Success ? LeituraDoPdf.Br(m.Value) : null;
    }

    public static IReadOnlyList<LinhaB3> Ler(IReadOnlyList<LinhaDeTexto> linhas, List<string> erros)
    {
        List<LinhaB3> saida = new();
        ExtratoDeArquivo.Contador ids = new("itaupos");
        int ordem = 0;

        int desenho = Desenho(linhas);

        switch (desenho)
        {
            // ① A data de referência está no texto da página, e o quadro
            // de ativos vem depois em colunas soltas.
            case 1:
            {
                // Desenho matched this reference pattern somewhere in the text, so First always
                // finds a match; an unreadable date leaves data null and every row is reported.
                string? data = ValorDoPdf.Data(linhas.Select(l => RxReferencia.Match(l.Texto))
                    .First(m => m.Success).Groups[1].Value);
                bool noQuadro = false;

                foreach (LinhaDeTexto l in linhas)
                {
                    List<string> celulas = l.Colunas.Select(c => c.Texto.Trim()).ToList();

                    if (celulas.Count > 0 && celulas[0] == "Ativo"
                        && celulas.Any(c => c == "Saldo Bruto"))
                    {
                        noQuadro = true;
                        continue;
                    }
                    if (!noQuadro)
                        continue;

                    List<decimal?> valores = celulas.Where(c => c.StartsWith("R$", StringComparison.Ordinal))
                        .Select(ValorDoPdf.Ler).ToList();
                    // A row with fewer than six cells or fewer than four R$ values ends the table,
                    // so rows after it are ignored until another header row with "Ativo" and
                    // "Saldo Bruto" appears.
                    if (celulas.Count < 6 || valores.Count < 4)
                    {
                        noQuadro = false;
                        continue;
                    }
                    // As quatro colunas de R$ do fim: principal, rendimento,
                    // saldo bruto e saldo líquido.
                    decimal? principal = valores[^4];
                    decimal? rendimento = valores[^3];
                    decimal? bruto = valores[^2];
                    decimal? liquido = valores[^1];

                    if (bruto is null || data is null)
                    {
                        erros.Add($"«{l.Texto}»: o saldo bruto ou a data é ilegível; a linha ficou de fora");
                        continue;
                    }
                    // The check runs only when both principal and yield were read; a mismatch is
                    // reported but the row is still recorded with the gross balance.
                    if (principal is { } pr && rendimento is { } re && !ValorDoPdf.Fecha(pr + re, bruto.Value))
                        erros.Add($"«{celulas[0]}»: o principal mais o rendimento não dá o saldo bruto; confira antes de gravar");
                    execucao(data, celulas[0], bruto.Value, liquido, null, null);
                }
                break;
            }

            // ② A posição agrupada: saldo bruto e rendimento nas duas
            // últimas colunas de cada fundo; a linha do total confere a soma.
            case 2:
            {
                string? data = linhas.SelectMany(l => l.Colunas)
                    .Select(c => RxEmissaoDaPagina.Match(c.Texto.Trim()))
                    .FirstOrDefault(m => m.Success)?.Groups[1].Value is { } d
                    ? ValorDoPdf.Data(d) : null;

                bool noQuadro = false;
                decimal somado = 0;
                decimal? total = null;

                foreach (LinhaDeTexto l in linhas)
                {
                    List<string> celulas = l.Colunas.Select(c => c.Texto.Trim()).ToList();

                    if (celulas.Count > 0 && celulas[0] == "Fundos"
                        && celulas.Any(c => c.StartsWith("Saldo bruto", StringComparison.Ordinal)))
                    {
                        noQuadro = true;
                        continue;
                    }

                    // The total row is taken wherever it appears, inside or outside the table, and
                    // if several appear the last one wins; it never becomes a fund entry.
                    if (celulas.Count >= 3 && celulas[^3] == "Total"
                        && ValorDoPdf.Ler(celulas[^2]) is { } lido)
                    {
                        total = lido;
                        continue;
                    }

                    // Rows before the table header are skipped, and rows without a gross value or
                    // when the page has no date are dropped silently, so they do not count toward
                    // the sum.
                    if (!noQuadro || celulas.Count < 4)
                        continue;

                    decimal? bruto = ValorDoPdf.Ler(celulas[^2]);
                    decimal? rendimento = ValorDoPdf.Ler(celulas[^1]);
                    if (bruto is null || data is null)
                        continue;

                    somado += bruto.Value;
                    execucao(data, celulas[0], bruto.Value, rendimento, null, null);
                }

                // With no total row the sum is never checked; with funds dropped above, a mismatch
                // here is expected.
                if (total is { } t && !ValorDoPdf.Fecha(somado, t))
                    erros.Add($"os fundos lidos ({ValorDoPdf.Br(somado)}) não dão o total da posição ({ValorDoPdf.Br(t)}); confira antes de gravar");
                break;
            }

            // ③ O extrato de um fundo só: quantidade de cotas vezes a
            // cotação dá o saldo bruto.
            case 3:
            {
                // The text after the seven-character "Fundo: " prefix is the fund name; Desenho
                // already guarantees such a cell exists, so First does not throw.
                string fundo = linhas.SelectMany(l => l.Colunas).Select(c => c.Texto.Trim())
                    .First(t => t.StartsWith("Fundo: ", StringComparison.Ordinal))[7..].Trim();

                string? data = linhas.SelectMany(l => l.Colunas).Select(c => RxCotacao.Match(c.Texto.Trim()))
                    .FirstOrDefault(m => m.Success)?.Groups[1].Value is { } d2
                    ? ValorDoPdf.Data(d2) : null;

                // Quota count and quota price use the stricter Brazilian-number reader, which
                // accepts up to ten decimal places and returns null for any extra text in the
                // cell.
                decimal? cotas = Numero(depois(t => t == "Saldo total em cotas:") ?? "");
                decimal? cota = Numero(depois(t => RxCotacao.IsMatch(t)) ?? "");
                decimal? bruto = ValorDoPdf.Ler(depois(t => t == "Saldo Bruto (R$):"));
                decimal? liquido = ValorDoPdf.Ler(depois(t => t == "Saldo Líquido (R$):"));

                if (bruto is null || data is null)
                {
                    erros.Add("o extrato do fundo não diz o saldo bruto ou a data da cotação");
                    break;
                }
                // The product is rounded half away from zero to cents before comparing, because
                // the statement's gross balance is in cents while quotas and quota price carry
                // many decimals.
                if (cotas is not null && cota is not null
                    && !ValorDoPdf.Fecha(decimal.Round(cotas.Value * cota.Value, 2, MidpointRounding.AwayFromZero), bruto.Value))
                    erros.Add($"«{fundo}»: as cotas vezes a cotação ({ValorDoPdf.Br(cotas.Value * cota.Value)}) não dão o saldo bruto ({ValorDoPdf.Br(bruto.Value)}); confira antes de gravar");

                execucao(data, fundo, bruto.Value, liquido, cotas, cota);
                break;
            }
        }

        // The generic message is added only when nothing else was reported, so a layout that
        // produced only errors keeps its specific messages.
        if (saida.Count == 0 && erros.Count == 0)
            erros.Add("nenhum fundo reconhecido na posição de investimentos");

        return saida;

        void execucao(string data, string fundo, decimal bruto, decimal? liquido, decimal? cotas, decimal? cota)
        {
            // The net balance is used only when it is positive and not above the gross; otherwise
            // the entry falls back to the gross and keeps any net value only as text in the note.
            bool dosDois = liquido is > 0 and var l && l <= bruto;

            saida.Add(new LinhaB3(data, "Credito", dosDois
                    ? "Fundo · posição informada (saldo líquido)"
                    : "Fundo · posição informada (saldo bruto)",
                fundo, fundo, "Itaú", cotas, cota,
                dosDois ? liquido : bruto, DestinoB3.PosicaoAplicacao,
                dosDois
                    ? NotaDosDoisSaldos(bruto, liquido!.Value)
                    : liquido is { } soLiquido ? $"saldo líquido {ValorDoPdf.Br(soLiquido)}" : "",
                ids.Id(data, "POSICAO", fundo.ToUpperInvariant(), bruto.ToString(Inv)),
                ordem--)
            {
                ValorBruto = dosDois ? bruto : null,
            });
        }

        string? depois(Func<string, bool> rotulo)
        {
            foreach (LinhaDeTexto l in linhas)
            {
                List<string> celulas = l.Colunas.Select(c => c.Texto.Trim()).ToList();
                // Returns the cell right after the first matching label, scanning lines top to
                // bottom; a label that is the last cell of its line is skipped.
                int i = celulas.FindIndex(c => rotulo(c));
                if (i >= 0 && i + 1 < celulas.Count)
                    return celulas[i + 1];
            }
            return null;
        }
    }

    /// <summary>A nota guarda os dois saldos e a diferença.</summary>
    public static string NotaDosDoisSaldos(decimal bruto, decimal liquido)
        => $"saldo bruto {ValorDoPdf.Br(bruto)} e saldo líquido {ValorDoPdf.Br(liquido)}: o BRABELIX guarda os dois; a posição é o líquido e a diferença "
         + $"({ValorDoPdf.Br(bruto - liquido)}) é o imposto que a instituição reteria num resgate hoje";

    private static readonly Regex RxReferencia = new(@"Data de Refer[êe]ncia:\s*(\d{2}/\d{2}/\d{4})", RegexOptions.Compiled);
    private static readonly Regex RxEmissaoDaPagina = new(@"^(\d{2}/\d{2}/\d{4}) às \d{2}:\d{2}", RegexOptions.Compiled);
    private static readonly Regex RxCotacao = new(@"^Cota[çc][ãa]o em (\d{2}/\d{2}/\d{4}):$", RegexOptions.Compiled);
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}

/*
 * Turns the extracted lines of a Comprovante de Rendimentos PDF into a ComprovanteDeRendimentos.
 * Reconhece tells whether the lines look like that form. Ler walks them once and tracks the
 * current quadro from its header lines. It keeps the first year, CNPJ, payer name and beneficiary
 * CPF it sees, and turns each coded line of quadros 3 to 6 that carries a money value into an
 * item.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using BRABELIX.Import.Pdf;

namespace BRABELIX.Import.Informe;

public sealed record ComprovanteDeRendimentos(
    string? DocumentoFonte,
    string? NomeFonte,
    string? CpfBeneficiario,
    int? AnoCalendario,
    IReadOnlyList<ItemDoComprovante> Itens,
    IReadOnlyList<string>? LinhasIlegiveis = null)
{
    public IReadOnlyList<string> Ilegiveis => LinhasIlegiveis ?? Array.Empty<string>();
    /// <summary>
    /// Returns the first item with this quadro and code, or null when there is none; later
    /// duplicates are ignored.
    /// </summary>
    public decimal? Valor(int quadro, string codigo) =>
        Itens.FirstOrDefault(i => i.Quadro == quadro && i.Codigo == codigo)?.Valor;

    public decimal? TotalTributavel => Valor(3, "01");
    public decimal? PrevidenciaOficial => Valor(3, "02");
    public decimal? ImpostoRetido => Valor(3, "05");
}

/// <summary>
/// Comprovante de Rendimentos pagos – PDF oficial da Receita, com o texto embutido.
/// Cada linha lida dos quadros 3 a 6 é "CÓD DESCRIÇÃO … VALOR", com o valor em reais (R$).
/// O Ano-Calendário vem de "Ano-Calendário de …". Da fonte pagadora saem o CNPJ e o nome;
/// do beneficiário, o CPF.
/// </summary>
public static class LeitorComprovanteRendimentos
{
    /// <summary>
    /// Matches a section header made of one digit, a dot or dash, then Rendimentos or Informa, so
    /// "3. Rendimentos..." sets quadro 3.
    /// </summary>
    private static readonly Regex Quadro = new(@"^\s*(\d)\s*[\.\-–]\s*(Rendimentos|Informa)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex Linha = new(@"^\s*(\d{2})\s+(.+?)\s*$", RegexOptions.Compiled);   // cód (2 dígitos) + descrição + …
    /// <summary>
    /// Matches Brazilian money with exactly two decimals, with or without dot thousand separators:
    /// "1.234,56" and "1234,56" match, but "1234.56" does not.
    /// </summary>
    private static readonly Regex Dinheiro = new(@"^\d{1,3}(\.\d{3})*,\d{2}$|^\d+,\d{2}$", RegexOptions.Compiled);
    private static readonly Regex Cnpj = new(@"\d{2}\.\d{3}\.\d{3}/\d{4}[-.]\d{2}", RegexOptions.Compiled);
    private static readonly Regex Cpf = new(@"\d{3}\.\d{3}\.\d{3}-\d{2}", RegexOptions.Compiled);
    private static readonly Regex Ano = new(@"Ano[- ]Calend[aá]rio(?: de)?\s*[:|]?\s*(\d{4})", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// More than five extracted lines is taken to mean the PDF has embedded text.
    /// </summary>
    public static bool TemTexto(IReadOnlyList<LinhaDeTexto> linhas) => linhas.Count > 5;

    public static bool Reconhece(IReadOnlyList<LinhaDeTexto> linhas)
    {
        var texto = string.Join("\n", linhas.Select(l => l.Texto)).ToUpperInvariant();
        // Both phrases must appear in the upper-cased joined text, and the first column of some
        // line must be a quadro header.
        return texto.Contains("COMPROVANTE DE RENDIMENTOS PAGOS") && texto.Contains("RETIDO NA FONTE")
               && linhas.Any(l => Quadro.IsMatch(Primeira(l)));
    }

    private static string Primeira(LinhaDeTexto l) => l.Colunas.Count > 0 ? l.Colunas[0].Texto : "";

    public static ComprovanteDeRendimentos Ler(byte[] pdf) => Ler(PdfTextoExtractor.Linhas(pdf));

    public static ComprovanteDeRendimentos Ler(IReadOnlyList<LinhaDeTexto> linhas)
    {
        var itens = new List<ItemDoComprovante>();
        var ilegiveis = new List<string>();
        // Stays zero until the first header, so lines before any quadro are never read as items.
        int quadroAtual = 0;
        string? cnpjFonte = null, nomeFonte = null, cpfBenef = null;
        int? anoCalendario = null;

        foreach (var l in linhas)
        {
            var texto = string.Join(" ", l.Colunas.Select(c => c.Texto)).Trim();

            if (anoCalendario is null)
            {
                var m = Ano.Match(texto);
                if (m.Success) anoCalendario = LeituraDoPdf.Ano(m.Groups[1].Value);
            }

            var primeiro = Primeira(l);

            var q = Quadro.Match(primeiro);
            // A header line only changes the quadro, and the continue keeps it from being read as
            // an identifier or an item.
            if (q.Success) { quadroAtual = int.Parse(q.Groups[1].Value, CultureInfo.InvariantCulture); continue; }

            // cabeçalho da fonte pagadora (Q.1): CNPJ + nome
            if (cnpjFonte is null && Cnpj.Match(texto) is { Success: true } mc) cnpjFonte = mc.Value;
            // The CPF is taken only before quadro 3, and only from lines that do not mention
            // Operadora.
            if (cpfBenef is null && quadroAtual <= 2 && Cpf.Match(texto) is { Success: true } mp && !texto.Contains("Operadora", StringComparison.OrdinalIgnoreCase)) cpfBenef = mp.Value;
            if (nomeFonte is null && texto.StartsWith("Nome Empr", StringComparison.OrdinalIgnoreCase) && l.Colunas.Count > 1)
            {
                // The payer name is the last column of the "Nome Empr..." line.
                nomeFonte = l.Colunas[^1].Texto.Trim();
            }

            // linha de item dos quadros relevantes: última coluna é o valor em reais
            if (quadroAtual is >= 3 and <= 6)
            {
                var valorCol = l.Colunas.LastOrDefault(c => Dinheiro.IsMatch(c.Texto.Trim()));
                if (valorCol.Texto is null) continue;
                // The value column is dropped by matching both its string reference and its X, so
                // another column with the same text stays in the description.
                var descr = string.Join(" ", l.Colunas.Where(c => !(ReferenceEquals(c.Texto, valorCol.Texto) && c.X == valorCol.X)).Select(c => c.Texto)).Trim();
                // For "01 Rendimentos 1.000,00", the description "01 Rendimentos" yields code "01"
                // and text "Rendimentos".
                var mt = Linha.Match(descr);
                if (!mt.Success) continue;
                var valor = LeituraDoPdf.Br(valorCol.Texto.Trim());
                if (valor is null)
                {
                    ilegiveis.Add($"quadro {quadroAtual}, linha {mt.Groups[1].Value}: o valor tem dígitos demais para ser lido; confira esta linha no informe");
                    continue;
                }
                itens.Add(new ItemDoComprovante(quadroAtual, mt.Groups[1].Value, mt.Groups[2].Value.Trim(), valor.Value));
            }
        }

        return new ComprovanteDeRendimentos(cnpjFonte, nomeFonte, cpfBenef, anoCalendario, itens, ilegiveis);
    }
}

/*
 * Parses a Sinacor-format brokerage note from PDF tokens that carry page and X/Y positions, and
 * returns a NotaCorretagem. Agrupar first builds visual lines per page by Y. Parse then makes
 * several passes over those lines: note number and trading date from page 0, the "Líquido para"
 * amount with its D/C flag, option or exercise trades and spot trades, the IRRF amounts, two flags
 * taken from footnote text, and finally the broker from the edge lines of page 0. Problems are
 * added to erros instead of being thrown, so a partial note is still returned. SepararNotas splits
 * a multi-note token stream and renumbers pages so that each note starts at page 0, which is the
 * page Parse reads its header from.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Import.Pdf;

namespace BRABELIX.Import.Nota;

/// <summary>
/// Parser de nota de corretagem BM&amp;F (Sinacor), o mesmo para as corretoras:
/// a tabela de operações tem o mesmo formato em todas; a corretora sai do cabeçalho.
/// </summary>
public sealed partial class SinacorNotaParser
{
    public const string Corretora = "BTG";
    public const string CorretoraNaoReconhecida = "Sinacor";

    /// <summary>
    /// Corretora do cabeçalho, por palavra-chave sobre o texto normalizado
    /// (sem acentos, em maiúsculas).
    /// </summary>
    private static string CorretoraDoCabecalho(IEnumerable<string> textos)
    {
        // Decomposes with FormD, drops nonspacing marks and uppercases, so "Ágora" becomes
        // "AGORA".
        static string Norma(string s) => new string(s.Normalize(NormalizationForm.FormD)
            .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
            .ToArray()).ToUpperInvariant();

        var ns = textos.Select(Norma);
        // The first line with any hit wins, so the order of lines outranks the order of the table.
        foreach (var n in ns)
            foreach (var (chave, nome) in Corretoras)
                if (Regex.IsMatch(n, $"(^|[^A-Z]){Regex.Escape(chave)}($|[^A-Z])")) return nome;
        return CorretoraNaoReconhecida;
    }

    /// <summary>
    /// For each line, keys are tried in this order; two keys map to "Nu Invest".
    /// </summary>
    private static readonly (string Chave, string Nome)[] Corretoras =
    [
        ("BTG", "BTG"), ("XP INVESTIMENTOS", "XP"), ("CLEAR", "Clear"), ("RICO", "Rico"),
        ("MODAL", "Modal"), ("GENIAL", "Genial"), ("AGORA", "Ágora"), ("ITAU CORRETORA", "Itaú Corretora"),
        ("SANTANDER CORRETORA", "Santander Corretora"), ("SAFRA", "Safra"), ("INTER DTVM", "Inter"),
        ("NU INVEST", "Nu Invest"), ("EASYNVEST", "Nu Invest"), ("TORO", "Toro"), ("ORAMA", "Órama"),
        ("GUIDE", "Guide"), ("NOVA FUTURA", "Nova Futura"), ("C6 CTVM", "C6"),
        ("BB BANCO DE INVESTIMENTO", "BB Investimentos"), ("BRADESCO", "Bradesco Corretora"),
    ];

    /// <summary>
    /// A token joins a line when its Y is within 4 of that line's first Y.
    /// </summary>
    private const decimal RowTol = 4.0m;

    private readonly BRABELIX.Data.Infra.TimedExecutor _timing;
    public SinacorNotaParser(BRABELIX.Data.Infra.TimedExecutor? timing = null) => _timing = timing ?? new();

    /// <summary>
    /// Four letters, one or two digits and an optional F, e.g. "PETR4" or "PETR4F".
    /// </summary>
    [GeneratedRegex(@"^[A-Z]{4}\d{1,2}F?$")] private static partial Regex RxTicker();
    /// <summary>
    /// Group 1 is a 7–8 digit number and group 2 is the dd/mm/yyyy date that follows one more
    /// number.
    /// </summary>
    [GeneratedRegex(@"\b(\d{7,8})\b\s+\d+\s+(\d{2}/\d{2}/\d{4})")] private static partial Regex RxHeader();
    /// <summary>
    /// Accepts "1.234,56", "-3" and "100"; callers then split values from quantities by whether
    /// there is a comma.
    /// </summary>
    [GeneratedRegex(@"^-?\d[\d.]*(?:,\d+)?$")] private static partial Regex RxNum();
    [GeneratedRegex(@"^(?:OPCAO|OPC) DE (COMPRA|VENDA)$")] private static partial Regex RxMercadoOpcao();
    /// <summary>
    /// Matches normalized variants such as "EXERC OPC VENDA" or "EXERCICIO DE OPCOES DE COMPRA".
    /// </summary>
    [GeneratedRegex(@"^EXERC(?:ICIO)?(?: DE)? (?:OPC|OPCAO|OPCOES)(?: DE)? (COMPRA|VENDA)$")] private static partial Regex RxMercadoExercicio();
    [GeneratedRegex(@"^\d{2}/\d{2}$")] private static partial Regex RxPrazo();
    [GeneratedRegex(@"^(ON|PN|PNA|PNB|PNC|UNT|UNIT)$")] private static partial Regex RxEspecie();

    public NotaCorretagem Parse(IReadOnlyList<TokenPosicionado> tokens) =>
        _timing.Run("Nota.Parse", () =>
        {
            var erros = new List<string>();
            var linhas = Agrupar(tokens);

            var nota = ""; string? dataPregao = null;
            // The first header match on page 0 wins; later pages are not searched.
            foreach (var l in linhas.Where(l => l.Pagina == 0))
            {
                var m = RxHeader().Match(l.Texto);
                if (m.Success) { nota = m.Groups[1].Value; dataPregao = DataIso(m.Groups[2].Value); break; }
            }
            if (nota.Length == 0) erros.Add("Nr. nota não encontrado no cabeçalho.");

            decimal liquido = 0; var liqTipo = ""; string? liqData = null;
            foreach (var l in linhas) // "Líquido para …": último valor e último D/C da linha
            {
                // Matching "quido para" catches the line whether or not the accent in "Líquido"
                // was extracted.
                if (l.Texto.IndexOf("quido para", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var toks = l.Toks.OrderBy(t => t.X).ToList();
                var nums = toks.Where(t => RxNum().IsMatch(t.Texto) && t.Texto.Contains(',')).ToList();
                var sinais = toks.Where(t => t.Texto is "D" or "C").ToList();
                if (nums.Count == 0 || sinais.Count == 0) continue;
                var dm = Regex.Match(l.Texto, @"(\d{2}/\d{2}/\d{4})");
                if (dm.Success) liqData = DataIso(dm.Groups[1].Value);
                // The loop has no break, so the last qualifying line wins; a failed parse leaves
                // liquido at 0, which the check below reports.
                TryDec(nums[^1].Texto, out liquido);
                liqTipo = sinais[^1].Texto;
            }
            if (liquido <= 0) erros.Add("Líquido da nota não encontrado/ inválido.");
            if (liqTipo.Length == 0) erros.Add("Indicador D/C do líquido ausente.");

            var negocios = new List<NegocioNota>();
            foreach (var l in linhas)
            {
                // A line read as an option or exercise is stored and skips the spot checks.
                var neg = LerOpcao(l, erros); // opções e exercícios antes das operações à vista
                if (neg is not null) { negocios.Add(neg); continue; }
                if (!l.Toks.Any(t => t.Texto.Equals("VISTA", StringComparison.OrdinalIgnoreCase))) continue;
                var vx = l.Toks.First(t => t.Texto.Equals("VISTA", StringComparison.OrdinalIgnoreCase)).X;
                // The side is the C/V token nearest to the left of "VISTA", and the ticker is the
                // first matching token to its right.
                var tk = l.Toks.Where(t => t.X < vx && (t.Texto == "C" || t.Texto == "V")).OrderByDescending(t => t.X).FirstOrDefault();
                var tkTok = l.Toks.Where(t => t.X > vx && RxTicker().IsMatch(t.Texto)).OrderBy(t => t.X).FirstOrDefault();
                // FirstOrDefault gives the default tuple when nothing matched.
                if (tk == default((decimal, string))) continue;
                if (tkTok == default((decimal, string))) continue;
                // After the ticker, the last integer is the quantity and the last two comma
                // numbers are price and value: "100 28,50 2.850,00" gives 100, 28.50 and 2850.00.
                var nums = l.Toks.Where(t => t.X > tkTok.X && RxNum().IsMatch(t.Texto)).OrderBy(t => t.X).ToList();
                var vals = nums.Where(t => t.Texto.Contains(',')).ToList(); // preço/valor sempre 2 decimais, qtde é inteira
                var qtdes = nums.Where(t => !t.Texto.Contains(',')).ToList();
                if (vals.Count < 2 || qtdes.Count == 0) { erros.Add($"Operação {tkTok.Texto}: campos numéricos incompletos (q/p/v)."); continue; }
                if (!TryQtde(qtdes[^1].Texto, out var qtde) || !TryDec(vals[^2].Texto, out var preco) || !TryDec(vals[^1].Texto, out var valor)) { erros.Add($"Operação {tkTok.Texto}: número inválido."); continue; }
                if (!NumerosDaNota(qtde, preco, valor)) { erros.Add($"Operação {tkTok.Texto}: a quantidade precisa ser maior que zero, e o preço e o valor não podem ser negativos."); continue; }
                negocios.Add(new NegocioNota(tk.Texto, tkTok.Texto, qtde, preco, valor, "vista", null, null, null, null));
            }
            if (negocios.Count == 0) erros.Add("Nenhuma operação à vista ou de opções reconhecida.");

            decimal irrf = 0, irp = 0;
            // Every line that is not excluded is checked, so a later I.R.R.F or projection line
            // overwrites an earlier one; zero or missing amounts are ignored.
            foreach (var l in linhas)
            {
                var t = l.Texto;
                if (ResumoExcluido(t)) continue;
                var nums = l.Toks.Where(x => RxNum().IsMatch(x.Texto) && x.Texto.Contains(',')).OrderBy(x => x.X).ToList();
                if (nums.Count == 0 || !TryDec(nums[^1].Texto, out var v) || v <= 0) continue;
                if (t.TrimStart().StartsWith("I.R.R.F", StringComparison.OrdinalIgnoreCase)) irrf = v;
                else if (t.Contains("IRRF Projeção", StringComparison.OrdinalIgnoreCase)) irp = v;
            }

            bool irrfDebitadoEmConta = false, irrfDayTradeForaDoLiquido = false;
            foreach (var l in linhas)
            {
                // Normalizing removes accents and dots, so "não é" is matched as "NAO E".
                var n = Normalizar(l.Texto);
                if (n.Contains("0,005%", StringComparison.Ordinal) && n.Contains("DEBITADOS EM SUA CONTA CORRENTE", StringComparison.Ordinal)) irrfDebitadoEmConta = true;
                if (n.Contains("DAY TRADE", StringComparison.Ordinal) && n.Contains("NAO E DESCONTADO NO LIQUIDO", StringComparison.Ordinal)) irrfDayTradeForaDoLiquido = true;
            }

            // Takes the twelve page-0 lines with the largest Y, then the twelve with the smallest,
            // in that order; this order sets broker priority.
            var textos = linhas.Where(l => l.Pagina == 0).OrderByDescending(l => l.Y).Take(12).Select(l => l.Texto)
                         .Concat(linhas.Where(l => l.Pagina == 0).OrderBy(l => l.Y).Take(12).Select(l => l.Texto));
            return new NotaCorretagem(CorretoraDoCabecalho(textos), nota, dataPregao, liqData,
                                      liquido, liqTipo, negocios, erros, irrf, irp,
                                      irrfDebitadoEmConta, irrfDayTradeForaDoLiquido);
        });

    // Linha de opção ou de exercício: o mercado é reconhecido em janelas de até
    // cinco tokens; C/V vem antes do mercado, prazo, código e números depois.
    private static NegocioNota? LerOpcao(Linha l, List<string> erros)
    {
        var toks = l.Toks.OrderBy(t => t.X).ToList();
        var opIdx = -1;
        var opFim = -1;
        var mercado = ""; var tipo = "";
        // For each start index, windows of 1 to 5 tokens are tried; the outer loop stops at the
        // first hit, so the earliest start and the shortest window win.
        for (var i = 0; i < toks.Count && opIdx < 0; i++)
            for (var n = 1; n <= 5 && i + n <= toks.Count; n++)
            {
                // Tokens "OPÇÃO", "DE" and "COMPRA" join to "OPCAO DE COMPRA".
                var texto = Normalizar(string.Join(" ", toks.Skip(i).Take(n).Select(t => t.Texto)));
                var mO = RxMercadoOpcao().Match(texto);
                // The exercise pattern is only tried when the option pattern failed.
                var mE = mO.Success ? Match.Empty : RxMercadoExercicio().Match(texto);
                if (mO.Success || mE.Success)
                {
                    opIdx = i; opFim = i + n - 1;
                    mercado = mO.Success ? "opcao" : "exercicio";
                    // COMPRA maps to "call" and VENDA to "put".
                    tipo = (mO.Success ? mO : mE).Groups[1].Value == "COMPRA" ? "call" : "put";
                    break;
                }
            }
        if (opIdx < 0) return null;
        // C/V como token inteiro, antes do mercado.
        var sinal = toks.Take(opIdx).Where(t => t.Texto is "C" or "V").Select(t => t.Texto).LastOrDefault();
        var dados = toks.Skip(opFim + 1).ToList();
        var prazo = dados.Select(t => t.Texto).FirstOrDefault(t => RxPrazo().IsMatch(t));
        // The code is an option code, or, for exercises only, a plain ticker.
        var codigo = dados.FirstOrDefault(t => CodigoDeOpcao.EhOpcao(t.Texto)
            || (mercado == "exercicio" && RxTicker().IsMatch(t.Texto)));
        // Returns null without an error, so the caller still tries the line as a spot trade.
        if (sinal is null || codigo == default((decimal, string))) return null;
        var especie = dados.Where(t => t.X > codigo.X).Select(t => t.Texto.ToUpperInvariant()).FirstOrDefault(t => RxEspecie().IsMatch(t));
        var num = dados.Where(t => t.X > codigo.X && RxNum().IsMatch(t.Texto)).OrderBy(t => t.X).ToList();
        var vals = num.Where(t => t.Texto.Contains(',')).ToList();
        var qts = num.Where(t => !t.Texto.Contains(',')).ToList();
        if (vals.Count < 2 || qts.Count == 0) { erros.Add($"Operação {codigo.Texto}: campos numéricos incompletos (q/p/v)."); return null; }
        if (!TryQtde(qts[^1].Texto, out var qtde) || !TryDec(vals[^2].Texto, out var preco) || !TryDec(vals[^1].Texto, out var valor))
        { erros.Add($"Operação {codigo.Texto}: número inválido."); return null; }
        if (!NumerosDaNota(qtde, preco, valor)) { erros.Add($"Operação {codigo.Texto}: a quantidade precisa ser maior que zero, e o preço e o valor não podem ser negativos."); return null; }
        // A third-from-last comma number, when present, becomes ci; for exercises the price is
        // used when it is missing.
        decimal? ci = vals.Count >= 3 && TryDec(vals[^3].Texto, out var v) ? v : null;
        // Uses the code as read by CodigoDeOpcao.Ler when that returns a result, otherwise the raw
        // text in uppercase.
        var canonico = CodigoDeOpcao.Ler(codigo.Texto)?.Codigo ?? codigo.Texto.ToUpperInvariant();
        return new NegocioNota(sinal, canonico, qtde, preco, valor,
            mercado, prazo, tipo, mercado == "exercicio" ? (ci ?? preco) : ci, especie);
    }

    private static string Normalizar(string s)
    {
        var sb = new StringBuilder();
        foreach (var ch in s.ToUpperInvariant().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(ch == '.' ? ' ' : ch);
        return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
    }

    /// <summary>
    /// Lines holding these words are skipped in the IRRF pass, so their numbers are never read as
    /// amounts.
    /// </summary>
    internal static bool ResumoExcluido(string t) => t.Contains("alíquota", StringComparison.OrdinalIgnoreCase)
                                   || t.Contains("superior", StringComparison.OrdinalIgnoreCase)
                                   || t.Contains("mês calendário", StringComparison.OrdinalIgnoreCase);

    // Separa um PDF com várias notas: uma página com número de nota novo abre outra
    // nota; as páginas de cada nota são renumeradas a partir de 0.
    public static IReadOnlyList<IReadOnlyList<TokenPosicionado>> SepararNotas(IReadOnlyList<TokenPosicionado> tokens)
    {
        var notas = new List<List<TokenPosicionado>>(); var idx = 0; string? notaA = null;
        foreach (var g in tokens.GroupBy(t => t.Pagina).OrderBy(g => g.Key))
        {
            var tokensDaPagina = g.ToList();
            var num = Agrupar(tokensDaPagina).Select(l => RxHeader().Match(l.Texto)).FirstOrDefault(m => m.Success)?.Groups[1].Value;
            // Pages with headers 123, 123, none and 456 give notes [0,1,2] and [3→0]; the first
            // page always opens a note.
            if (notas.Count == 0 || (num is not null && num != notaA)) { notas.Add([]); idx = 0; } // cabeçalho numerado = nota nova; sem número acompanha a nota anterior
            if (num is not null) notaA = num;
            var pagina = idx++; notas[^1].AddRange(tokensDaPagina.Select(t => t with { Pagina = pagina }));
        }
        // Empty input still yields one (empty) note.
        if (notas.Count == 0) notas.Add([.. tokens]);
        return notas;
    }


    private static List<Linha> Agrupar(IReadOnlyList<TokenPosicionado> tokens)
    {
        var linhas = new List<Linha>();
        foreach (var p in tokens.GroupBy(t => t.Pagina))
        {
            // Tokens are taken in descending Y and compared with the first Y of the current line,
            // so small drift does not add up: Y 700, 697, 694 gives a line of 700 and 697, then a
            // new line at 694.
            var ts = p.OrderByDescending(t => t.Y).ToList();
            var cur = new List<TokenPosicionado>(); decimal? y = null;
            foreach (var t in ts)
            {
                if (y is null || Math.Abs(t.Y - y.Value) <= RowTol) { cur.Add(t); y ??= t.Y; }
                else { linhas.Add(Materializa(p.Key, cur)); cur = [t]; y = t.Y; }
            }
            if (cur.Count > 0) linhas.Add(Materializa(p.Key, cur));
        }
        return linhas;
    }

    private static Linha Materializa(int pag, List<TokenPosicionado> toks) =>
        new(pag, toks[0].Y, toks.Select(t => (t.X, t.Texto)).ToList());

    private sealed record Linha(int Pagina, decimal Y, IReadOnlyList<(decimal X, string Texto)> Toks)
    {
        /// <summary>
        /// Re-sorted by X on each access, since Toks keep the order they were grouped in.
        /// </summary>
        public string Texto => string.Join(" ", Toks.OrderBy(t => t.X).Select(t => t.Texto));
    }

    private static string? DataIso(string br)
    {
        var m = Regex.Match(br, @"^(\d{2})/(\d{2})/(\d{4})$");
        // The day, month and year groups are passed to LeituraDoPdf.DataIso as year, month and
        // day.
        return m.Success ? LeituraDoPdf.DataIso(m.Groups[3].Value, m.Groups[2].Value, m.Groups[1].Value) : null;
    }

    /// <summary>
    /// Quantity must be positive; price and value may be zero but not negative.
    /// </summary>
    private static bool NumerosDaNota(decimal qtde, decimal preco, decimal valor)
        => qtde > 0 && preco >= 0 && valor >= 0;

    /// <summary>
    /// Dots are stripped first because TryDec leaves comma-free text as is, where "1.500" would
    /// parse as 1.5 instead of 1500.
    /// </summary>
    private static bool TryQtde(string s, out decimal v) => TryDec(s.Replace(".", ""), out v); // qtde pode vir com separador de milhar
    private static bool TryDec(string s, out decimal v)
    {
        // Brazilian format becomes invariant: "1.234,56" becomes "1234.56".
        var n = s.Contains(',') ? s.Replace(".", "").Replace(',', '.') : s;
        // When LeituraDoPdf.CabeNoTeto rejects the text, the result is false with 0 and no parse
        // is attempted.
        if (!LeituraDoPdf.CabeNoTeto(n, '.')) { v = 0; return false; }
        return decimal.TryParse(n, NumberStyles.Number, CultureInfo.InvariantCulture, out v);
    }
}

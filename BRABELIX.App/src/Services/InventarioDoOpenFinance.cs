/*
 * Builds a Markdown report, in Portuguese, of which fields Open Finance responses carry. Each
 * response's JSON is flattened into dotted paths, with "[]" standing for any array item. For each
 * path the report counts in how many records it has a value and keeps one masked example. For
 * short texts and booleans that take only a few values, it also counts each value. MontarAsync
 * drives the process: per connection it fetches accounts, then for each account the first page of
 * the last 90 days of transactions (plus invoices for credit accounts), then investments and
 * loans. Results are merged per connection, source and path, followed by one-row-per-contract
 * tables and a list of failures.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BRABELIX.App.Services;

/// <summary>
/// "Quais dados o Open Finance manda hoje". Anda pelo JSON que as instituições
/// devolvem e junta os caminhos de todas as respostas, com um exemplo mascarado
/// e se o BRABELIX já lê cada campo.
/// </summary>
public static class InventarioDoOpenFinance
{
    /// <summary>
    /// Cap on the distinct values counted per path. Achatar lets a dictionary grow to one entry
    /// past it, and a count above the cap is the signal that the path has too many values to list,
    /// so Inventariar and SomarValores then drop the counts.
    /// </summary>
    public const int MaxValoresDistintos = 12;

    /// <summary>Folha do JSON como caminho ("transactionRates[].annualInterestRate").</summary>
    public static IReadOnlyList<CampoInventariado> Inventariar(string fonte, string json)
    {
        using var doc = JsonDocument.Parse(json);
        var raiz = doc.RootElement;
        // The records are a top-level array or the array under "results". Anything else is treated
        // as a single record, so a bare object yields counts of 0 or 1 out of 1.
        var registros = raiz.ValueKind == JsonValueKind.Array ? raiz
            : raiz.TryGetProperty("results", out var r) && r.ValueKind == JsonValueKind.Array ? r : raiz;
        var presentesPorCaminho = new Dictionary<string, int>(StringComparer.Ordinal);
        var exemplos = new Dictionary<string, string>(StringComparer.Ordinal);
        var valores = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        var registrosTotal = 0;
        foreach (var registro in registros.ValueKind == JsonValueKind.Array ? (IEnumerable<JsonElement>)registros.EnumerateArray() : new[] { registros })
        {
            registrosTotal++;
            // The set is per record, so a path repeated inside one record counts once. For
            // example, an array of three items that each have "amount" adds 1 to that path, not 3,
            // which keeps Presentes at or below registrosTotal.
            var vistosNoRegistro = new HashSet<string>(StringComparer.Ordinal);
            Achatar(registro, "", vistosNoRegistro, exemplos, valores);
            foreach (var caminho in vistosNoRegistro) presentesPorCaminho[caminho] = presentesPorCaminho.GetValueOrDefault(caminho) + 1;
        }
        // Only paths that had a non-blank value in some record appear, sorted ordinally. Every
        // entry carries the same registrosTotal, which MontarAsync relies on when it reads the
        // first entry's total. Value counts are passed on only when they stay within the cap.
        return presentesPorCaminho
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => new CampoInventariado(fonte, p.Key, p.Value, registrosTotal, exemplos.GetValueOrDefault(p.Key, ""), Usado(p.Key),
                valores.TryGetValue(p.Key, out var v) && v.Count <= MaxValoresDistintos ? v : null))
            .ToList();
    }

    /// <summary>Chaves que o BRABELIX já consome hoje (compara-se o último pedaço do caminho).</summary>
    public static readonly HashSet<string> CamposUsados = new(StringComparer.Ordinal)
    {
        "amount", "balance", "balanceCloseDate", "balanceDueDate", "bankData", "businessName", "category", "code",
        "contractAmount", "contractDate", "contractNumber", "creditCardMetadata", "creditData", "date", "description",
        "descriptionRaw", "dueDate", "firstInstallmentDueDate", "id", "installmentNumber", "installmentPeriodicity",
        "installments", "issueDate", "marketingName", "merchant", "name", "number", "paymentData", "productName",
        "purchaseDate", "quantity", "rateType", "status", "subtype", "totalAmount", "totalInstallments",
        "totalRemainingAmount", "tradeDate", "transferNumber", "type",
    };

    /// <summary>
    /// Only the last segment is compared, without "[]". So "transactionRates[].annualInterestRate"
    /// checks "annualInterestRate", and "installments[]" checks "installments".
    /// </summary>
    private static bool Usado(string caminho) =>
        CamposUsados.Contains(caminho.Split('.').Last().Replace("[]", ""));

    /// <summary>O valor de uma folha entra na contada só quando cabe: verdadeiro/falso, ou um texto curto que não seja nome de pessoa e não traga dígito nenhum.</summary>
    private static string? ValorContavel(JsonElement e, string caminho) => e.ValueKind switch
    {
        JsonValueKind.True or JsonValueKind.False => e.GetRawText(),
        JsonValueKind.String when !EhNomeDePessoa(caminho) && e.GetString() is { } s && s.Trim() is var t
            && t.Length is > 0 and <= 40 && !t.Any(char.IsDigit) => t,
        _ => null,
    };

    /// <summary>
    /// Walks one element recursively. vistos is per record, while exemplos and valores are shared
    /// by every record of the same Inventariar call.
    /// </summary>
    private static void Achatar(JsonElement e, string caminho, HashSet<string> vistos, Dictionary<string, string> exemplos, Dictionary<string, Dictionary<string, int>> valores)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var p in e.EnumerateObject())
                    Achatar(p.Value, caminho.Length == 0 ? p.Name : caminho + "." + p.Name, vistos, exemplos, valores);
                break;
            case JsonValueKind.Array:
                // Every item of an array shares one path, so fields of different items merge.
                // Nested arrays become "a[][]".
                var universal = caminho + "[]";
                var temItem = false;
                foreach (var item in e.EnumerateArray()) { temItem = true; Achatar(item, universal, vistos, exemplos, valores); }
                // The array's own path is recorded only when it had at least one item, so an empty
                // array does not count as filled.
                if (temItem && !vistos.Contains(universal)) { vistos.Add(universal); }
                break;
            case JsonValueKind.String when string.IsNullOrWhiteSpace(e.GetString()):
                // "estabelecimento": "" não diz se aquele banco preenche ou não.
                break;
            // Nulls, like blank strings, leave the path absent for this record.
            case JsonValueKind.Undefined or JsonValueKind.Null:
                break;
            default:
                // Reached by numbers, booleans and non-blank strings, which mark the path as
                // present.
                vistos.Add(caminho);
                if (ValorContavel(e, caminho) is { } cru)
                {
                    if (!valores.TryGetValue(caminho, out var v)) valores[caminho] = v = new(StringComparer.Ordinal);
                    // A new value is added only while the dictionary holds at most 12 entries. For
                    // example, with 12 entries a 13th value is added, and a 14th is not. The 13th
                    // entry is what makes the later "Count <= 12" checks reject the counts; values
                    // already held keep being counted.
                    if (v.Count <= MaxValoresDistintos || v.ContainsKey(cru)) v[cru] = v.GetValueOrDefault(cru) + 1;
                }
                // The first value met for a path across all records becomes the example.
                if (!exemplos.ContainsKey(caminho))
                {
                    // Strings are masked by their content without quotes; numbers and booleans by
                    // their raw JSON text.
                    var mascarado = Mascarar(e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetRawText());
                    // Nome de pessoa (do pagador, do titular da conta) não entra inteiro na fonte: fica o primeiro nome.
                    exemplos[caminho] = EhNomeDePessoa(caminho) ? SoOPrimeiroNome(mascarado) : mascarado;
                }
                break;
        }
    }

    /// <summary>
    /// Matches "owner" at the root or as the last segment, and paths ending in "payer.name" or
    /// "receiver.name".
    /// </summary>
    private static bool EhNomeDePessoa(string caminho) =>
        caminho == "owner" || caminho.EndsWith(".owner", StringComparison.Ordinal)
        || caminho.EndsWith("payer.name", StringComparison.Ordinal) || caminho.EndsWith("receiver.name", StringComparison.Ordinal);

    private static string SoOPrimeiroNome(string nome)
    {
        var partes = nome.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // "Ana Souza" becomes "Ana …"; a single word is returned whole after trimming.
        return partes.Length > 1 ? partes[0] + " …" : nome.Trim();
    }

    /// <summary>Esconde números longos (documento, conta) menos os dois últimos dígitos e e-mails; datas ficam. Corta em 70 caracteres.</summary>
    public static string Mascarar(string v)
    {
        // The regex finds runs at least six characters long that start and end with a digit and
        // contain only digits, dots, dashes or slashes.
        var texto = Regex.Replace(v, @"\d[\d.\-/]{4,}\d", m =>
        {
            var digitos = new string(m.Value.Where(char.IsDigit).ToArray());
            // Runs with fewer than six digits stay, e.g. "12.345" has five.
            if (digitos.Length < 6) return m.Value;
            // Runs shaped like yyyy-mm-dd are kept, so dates stay readable.
            if (Regex.IsMatch(m.Value, @"^\d{4}-\d{2}-\d{2}")) return m.Value;
            // For example, "123.456.789-01" has 11 digits and becomes nine asterisks followed by
            // "01". A run of 6 digits, such as "123456", gets max(3, 4) = 4 asterisks, giving
            // "****56".
            return new string('*', Math.Max(3, digitos.Length - 2)) + digitos[^2..];
        });
        // Emails are replaced after the digit masking, by a fixed "***@***".
        texto = Regex.Replace(texto, @"[\w.+-]+@[\w-]+\.[\w.]+", "***@***");
        // Anything longer than 70 characters is cut to 70 characters and gets "…" appended.
        return texto.Length <= 70 ? texto : texto[..70] + "…";
    }

    /// <summary>Soma as contagens de valores das várias respostas; passando de <see cref="MaxValoresDistintos"/> valores, não conta.</summary>
    private static IReadOnlyDictionary<string, int>? SomarValores(IEnumerable<IReadOnlyDictionary<string, int>?> partes)
    {
        var soma = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var v in partes) { if (v is not null) foreach (var (cru, n) in v) soma[cru] = soma.GetValueOrDefault(cru) + n; }
        // Null parts are skipped. The result is null when nothing was counted or when the sum has
        // more than 12 distinct values.
        return soma.Count is > 0 and <= MaxValoresDistintos ? soma : null;
    }

    /// <summary>
    /// Brazilian formatting, with a decimal comma and a dot for thousands, used by every number in
    /// the detail tables.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Most frequent value first, then by key. {"true": 3, "false": 5} prints "false (5) · true
    /// (3)".
    /// </summary>
    private static string ContagemFmt(IReadOnlyDictionary<string, int> v) =>
        string.Join(" · ", v.OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.Ordinal).Select(x => $"{x.Key} ({x.Value})"));

    /// <summary>
    /// Detalhe dos investimentos: uma linha por aplicação, com nome, tipo, situação,
    /// saldo, taxa, emissor, datas e impostos estimados; as ativas primeiro, por saldo.
    /// </summary>
    public static string DetalheDosInvestimentos(string conector, string json)
    {
        // A root that is neither an array nor an object with a "results" array gives no records,
        // so nothing is added to the report.
        var registros = Registros(json).ToList();
        if (registros.Count == 0) return "";
        var sb = new StringBuilder();
        // "Active" means any status other than TOTAL_WITHDRAWAL, including missing or PENDING; the
        // rest count as withdrawn, and each word agrees with its count.
        sb.AppendLine($"## {conector} · cada aplicação ({registros.Count}: {registros.Count(r => S(r, "status") != "TOTAL_WITHDRAWAL")} {(registros.Count(r => S(r, "status") != "TOTAL_WITHDRAWAL") == 1 ? "ativa" : "ativas")}, {registros.Count - registros.Count(r => S(r, "status") != "TOTAL_WITHDRAWAL")} {(registros.Count - registros.Count(r => S(r, "status") != "TOTAL_WITHDRAWAL") == 1 ? "resgatada" : "resgatadas")})");
        sb.AppendLine();
        sb.AppendLine("| nome | tipo | situação | saldo | aplicado | taxa | emissor | aplicado em | vence em | carência até | IR estimado | IOF estimado |");
        sb.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|---|");
        // Because false sorts before true, holdings that are not withdrawn come first, then by
        // balance descending, with a missing balance treated as 0.
        foreach (var r in registros.OrderBy(r => S(r, "status") == "TOTAL_WITHDRAWAL").ThenByDescending(r => N(r, "balance") ?? 0))
        {
            // A non-zero "rate" wins: 110 with rateType "CDI" gives "110% do CDI". Otherwise a
            // non-zero fixedAnnualRate gives e.g. "12,5% ao ano"; otherwise the cell stays empty.
            var taxa = N(r, "rate") is { } t && t != 0 ? (t.ToString("0.##", Br) + "% " + (S(r, "rateType") is { } ind ? "do " + ind : "")).Trim()
                : N(r, "fixedAnnualRate") is { } anual && anual != 0 ? anual.ToString("0.##", Br) + "% ao ano" : "";
            var tipo = string.Join(" · ", new[] { S(r, "type"), S(r, "subtype") }.Where(x => !string.IsNullOrWhiteSpace(x)));
            // The issuer's CNPJ goes through Mascarar, so only its last two digits show.
            var emissor = S(r, "issuer") is { } e ? e + (S(r, "issuerCNPJ") is { } c ? " (" + Mascarar(c) + ")" : "") : "";
            // The name falls back to "code", and the purchase date falls back to "issueDate".
            // "taxes" fills the IR column and "taxes2" fills the IOF column.
            sb.AppendLine($"| {Celula(S(r, "name") ?? S(r, "code"))} | {Celula(tipo)} | {Situacao(S(r, "status"))} | {Dinheiro(N(r, "balance"))} | {Dinheiro(N(r, "amountOriginal"))} | {Celula(taxa)} | {Celula(emissor)} | {Dia(S(r, "purchaseDate") ?? S(r, "issueDate"))} | {Dia(S(r, "dueDate"))} | {Dia(S(r, "gracePeriodDate"))} | {Dinheiro(N(r, "taxes"))} | {Dinheiro(N(r, "taxes2"))} |");
        }
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// Detalhe dos empréstimos: uma linha por contrato, com produto, valores,
    /// parcelas, a taxa como veio e as datas.
    /// </summary>
    public static string DetalheDosEmprestimos(string conector, string json)
    {
        var registros = Registros(json).ToList();
        if (registros.Count == 0) return "";
        var sb = new StringBuilder();
        sb.AppendLine($"## {conector} · cada empréstimo ({registros.Count})");
        sb.AppendLine();
        sb.AppendLine("| produto | tipo | contratado | saldo devedor | parcelas pagas | total de parcelas | taxa (como veio) | sistema | contratado em | quitado em |");
        sb.AppendLine("|---|---|---|---|---|---|---|---|---|---|");
        foreach (var r in registros)
        {
            // A missing "installments" leaves a default element whose kind is Undefined, so N
            // returns null and both installment cells come out empty.
            var parcelas = r.TryGetProperty("installments", out var pr) ? pr : default;
            // Only the first entry of "interestRates" is read.
            var taxasPos = r.TryGetProperty("interestRates", out var ju) && ju.ValueKind == JsonValueKind.Array ? ju.EnumerateArray().FirstOrDefault() : default;
            // The rate is printed unscaled, as received. For example, preFixedRate 0.0215 with
            // MONTHLY gives "0,0215 ao mês". Any periodicity other than YEARLY or MONTHLY leaves
            // only the number.
            var taxa = N(taxasPos, "preFixedRate") is { } pre && pre != 0 ? (pre.ToString("0.####", Br) + " " + (S(taxasPos, "taxPeriodicity") == "YEARLY" ? "ao ano" : S(taxasPos, "taxPeriodicity") == "MONTHLY" ? "ao mês" : "")).Trim()
                : N(taxasPos, "postFixedRate") is { } pos && pos != 0 ? (pos.ToString("0.####", Br) + " " + S(taxasPos, "referentialRateIndexerType")).Trim() : "";
            // A type like "A_B" is shown as "a b".
            sb.AppendLine($"| {Celula(S(r, "productName"))} | {Celula((S(r, "type") ?? "").Replace('_', ' ').ToLowerInvariant())} | {Dinheiro(N(r, "contractAmount"))} | {Dinheiro(N(r, "totalRemainingAmount"))} | {N(parcelas, "paidInstallments")?.ToString("0", Br)} | {N(parcelas, "totalNumberOfInstallments")?.ToString("0", Br)} | {Celula(taxa)} | {Celula(S(r, "amortizationScheduled"))} | {Dia(S(r, "contractDate"))} | {Dia(S(r, "settlementDate"))} |");
        }
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>
    /// S and N return null unless the element is an object holding a property of exactly the
    /// expected kind. This lets callers pass default elements or mistyped fields without throwing.
    /// </summary>
    private static string? S(JsonElement e, string nome) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(nome, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    private static decimal? N(JsonElement e, string nome) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(nome, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDecimal() : null;
    /// <summary>
    /// The first ten characters are read as yyyy-MM-dd and reordered to dd/MM/yyyy without
    /// validation; shorter or missing text gives "".
    /// </summary>
    private static string Dia(string? iso) => iso is { Length: >= 10 } ? $"{iso[8..10]}/{iso[5..7]}/{iso[..4]}" : "";
    /// <summary>
    /// 1234.5 prints "1.234,50"; null prints an empty cell.
    /// </summary>
    private static string Dinheiro(decimal? v) => v is { } d ? d.ToString("N2", Br) : "";
    /// <summary>
    /// Pipes would split a Markdown table cell, so they become slashes.
    /// </summary>
    private static string Celula(string? s) => (s ?? "").Replace("|", "/").Trim();
    private static IEnumerable<JsonElement> Registros(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var raiz = doc.RootElement;
        var lista = raiz.ValueKind == JsonValueKind.Array ? raiz
            : raiz.TryGetProperty("results", out var r) && r.ValueKind == JsonValueKind.Array ? r : (JsonElement?)null;
        if (lista is not { ValueKind: JsonValueKind.Array } v) return Array.Empty<JsonElement>();
        // The document is disposed when this method returns. Each element is cloned and the list
        // built now, so the records stay usable afterwards.
        return v.EnumerateArray().Select(x => x.Clone()).ToList();
    }
    /// <summary>
    /// Known statuses are translated, unknown ones pass through as sent, and null becomes empty.
    /// </summary>
    private static string Situacao(string? s) => s switch { "ACTIVE" => "ativa", "TOTAL_WITHDRAWAL" => "resgatada", "PENDING" => "pendente", null => "", _ => s };

    /// <summary>
    /// Passeia por tudo o que a conexão abre hoje (contas, movimentações, cartão,
    /// fatura, investimentos, empréstimos) e monta UM documento em português:
    /// para cada instituição e cada fonte, a lista dos campos que vieram,
    /// em quantos registros, um exemplo e se o BRABELIX já os lê.
    /// </summary>
    public static async Task<(string Texto, int Campos, int CamposUsados, int Conexoes)> MontarAsync(
        IClienteDeOpenFinance cli, string jwt, string installId, IReadOnlyList<(string ItemId, string Conector)> itens, string hojeIso, CancellationToken ct = default)
    {
        // hojeIso must be exactly yyyy-MM-dd or ParseExact throws. The window starts 90 days
        // before it in the same format.
        var de = DateOnly.ParseExact(hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(-90).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var todos = new List<(string Conector, CampoInventariado Campo)>();
        var falhas = new List<string>();
        // Total records per connection and source. Sources called once per account, such as
        // transactions, add up across accounts.
        var registrosDaFonte = new Dictionary<(string Conector, string Fonte), int>();
        var detalhes = new List<string>();
        void Acumular(string conector, string fonte, IReadOnlyList<CampoInventariado> lidos)
        {
            // Every entry from one Inventariar call shares the same total, so the first one is
            // enough. A response whose records had no filled fields adds 0.
            registrosDaFonte[(conector, fonte)] = registrosDaFonte.GetValueOrDefault((conector, fonte)) + (lidos.Count > 0 ? lidos[0].Registros : 0);
            foreach (var c in lidos) todos.Add((conector, c));
        }
        // Runs one call and records a non-OK, empty or throwing response as a failure line instead
        // of stopping the report. A parse error in Inventariar is caught here too.
        async Task<string?> Ler(string conector, string fonte, Func<Task<RespostaOf>> chamada)
        {
            try
            {
                var r = await chamada();
                // The reason shown falls back from Mensagem to Razao to "sem resposta".
                if (!r.Ok || string.IsNullOrWhiteSpace(r.Json)) { falhas.Add($"{conector} · {fonte}: {r.Mensagem ?? r.Razao ?? "sem resposta"}"); return null; }
                Acumular(conector, fonte, Inventariar(fonte, r.Json));
                return r.Json;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { falhas.Add($"{conector} · {fonte}: {ex.Message}"); return null; }
        }

        // Calls are awaited one at a time, so the shared lists are only touched sequentially.
        foreach (var (itemId, conector) in itens)
        {
            RespostaOf contas;
            try
            {
                contas = await cli.ContasAsync(jwt, installId, itemId, ct);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { falhas.Add($"{conector} · contas: {ex.Message}"); continue; }
            // A non-OK accounts response is only noted, and the connection still goes on to
            // investments and loans.
            if (!contas.Ok || string.IsNullOrWhiteSpace(contas.Json)) falhas.Add($"{conector} · contas: {contas.Mensagem ?? contas.Razao ?? "sem resposta"}");
            else
            {
                Acumular(conector, "contas", Inventariar("contas", contas.Json));
                using (var doc = JsonDocument.Parse(contas.Json))
                {
                    var raiz = doc.RootElement;
                    // Falls back to the root when there is no "results"; the array check below
                    // skips anything else.
                    var registros = raiz.ValueKind == JsonValueKind.Object && raiz.TryGetProperty("results", out var r) ? r : doc.RootElement;
                    if (registros.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var c in registros.EnumerateArray())
                        {
                            var id = c.TryGetProperty("id", out var p) ? p.GetString() ?? "" : "";
                            // De cada conta, a primeira página de movimentações dos últimos 90 dias; nos cartões, também as faturas.
                            var cartao = c.TryGetProperty("type", out var tipo) && tipo.GetString() == "CREDIT";
                            // Each account uses the same source name, so counts from several
                            // accounts merge. For example, accounts with 30 and 20 transactions,
                            // where a field is filled in 30 and 5, show "35 de 50".
                            await Ler(conector, cartao ? "movimentações do cartão (1ª página, 90 dias)" : "movimentações da conta (1ª página, 90 dias)",
                                () => cli.TransacoesAsync(jwt, installId, itemId, id, de, hojeIso, 1, ct));
                            if (cartao) await Ler(conector, "faturas", () => cli.FaturasAsync(jwt, installId, itemId, id, ct));
                        }
                    }
                }
            }
            // Only responses read successfully get a detail table.
            if (await Ler(conector, "investimentos", () => cli.InvestimentosAsync(jwt, installId, itemId, ct)) is { } investimentos)
                detalhes.Add(DetalheDosInvestimentos(conector, investimentos));
            if (await Ler(conector, "empréstimos", () => cli.EmprestimosAsync(jwt, installId, itemId, ct)) is { } emprestimos)
                detalhes.Add(DetalheDosEmprestimos(conector, emprestimos));
        }

        // Merges rows per connection, source and path. Presence counts are summed, the total comes
        // from registrosDaFonte, and the first non-empty example is kept. Usado comes from the
        // first row, since it depends only on the path.
        var campos = todos.GroupBy(x => (x.Conector, x.Campo.Fonte, x.Campo.Caminho)).Select(g => (g.Key.Conector, Campo: new CampoInventariado(g.Key.Fonte, g.Key.Caminho, g.Sum(x => x.Campo.Presentes),
            registrosDaFonte.GetValueOrDefault((g.Key.Conector, g.Key.Fonte)), g.Select(x => x.Campo.Exemplo).FirstOrDefault(e => e.Length > 0) ?? "", g.First().Campo.Usado, SomarValores(g.Select(x => x.Campo.Valores)))))
            .ToList();
        var sb = new StringBuilder();
        sb.AppendLine($"# O que as instituições enviaram pelo Open Finance · {hojeIso}");
        sb.AppendLine();
        sb.AppendLine("Gerado pelo BRABELIX no seu computador. Números de documento e de conta aparecem mascarados. A coluna «usa» diz se o BRABELIX lê o campo hoje. Quando o campo tem poucos valores diferentes, a coluna do exemplo conta cada um; no fim, cada aplicação e cada empréstimo aparecem numa linha.");
        sb.AppendLine();
        // Paths are counted once across all connections and sources, and so is the count of paths
        // the app reads.
        var caminhosDistintos = campos.Select(x => x.Campo.Caminho).Distinct().Count();
        var lidos = campos.Where(x => x.Campo.Usado).Select(x => x.Campo.Caminho).Distinct().Count();
        sb.AppendLine($"Conexões lidas: {itens.Count} · caminhos distintos: {caminhosDistintos} · lidos pelo BRABELIX: {lidos} · não lidos: {caminhosDistintos - lidos}");
        sb.AppendLine();
        // Connections are ordered by name under the current culture. Sources keep the order in
        // which they were first read.
        foreach (var por in campos.GroupBy(x => x.Conector).OrderBy(g => g.Key, StringComparer.CurrentCulture))
        {
            sb.AppendLine($"## {por.Key}");
            foreach (var fonte in por.GroupBy(x => x.Campo.Fonte))
            {
                // Every row in a source group has the same total, so Max just picks it.
                var totalDaFonte = fonte.Max(x => x.Campo.Registros);
                sb.AppendLine();
                sb.AppendLine($"### {fonte.Key} ({totalDaFonte} registros)");
                sb.AppendLine();
                sb.AppendLine("| campo | preenchido em | exemplo | usa |");
                sb.AppendLine("|---|---|---|---|");
                // Fields the app does not read come first, then by path.
                foreach (var (_, c) in fonte.OrderBy(x => x.Campo.Usado).ThenBy(x => x.Campo.Caminho, StringComparer.Ordinal))
                    sb.AppendLine($"| {c.Caminho} | {c.Presentes} de {c.Registros} | {((c.Valores is { Count: > 0 }) ? ContagemFmt(c.Valores) : c.Exemplo).Replace("|", "/")} | {(c.Usado ? "sim" : "não")} |");
            }
            sb.AppendLine();
        }
        // Empty detail texts, from responses with no record list, are left out.
        foreach (var detalhe in detalhes.Where(d => d.Length > 0)) sb.Append(detalhe);
        if (falhas.Count > 0) { sb.AppendLine("## O que não deu para ler"); sb.AppendLine(); foreach (var f in falhas) sb.AppendLine($"- {f}"); }
        // The number of connections is the number of items passed in, including any whose reads
        // failed.
        return (sb.ToString(), caminhosDistintos, lidos, itens.Count);
    }
}

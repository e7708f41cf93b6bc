using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BRABELIX.Import.Btg;
using BRABELIX.Import.Ofx;

namespace BRABELIX.Import.Csv;

// Importação genérica de CSV.
//
// Extrato de conta:
//   Data,Descrição,Valor[,Saldo]        — Valor com sinal (negativo = débito); pode vir coluna de saldo
//
// Cartão:
//   date,title,amount                   — sem saldo, valor positivo = compra (a débito)
//
// Outros bancos têm colunas com outros nomes (Data/Descrição/Valor ou Data/Valor/Histórico...);
// tentamos os nomes mais comuns de português e inglês, tolerando aspas e a vírgula decimal.
// Se não reconhecer as colunas, devolve erro com o que foi achado no cabeçalho.
public static class ExtratoCsvGenerico
{
    // Código do Nubank, usado quando a conta é reconhecida pelo nome do arquivo.
    public const string BankIdDoNubank = "0260";

    // Avenue: no CSV o campo se chama «Data transação» e tem também «Data liquida».
    public static bool EhAvenue(string[] cabecalho) =>
        cabecalho.Any(c => N(c) is "data transação" or "data transacao") &&
        cabecalho.Any(c => N(c).StartsWith("data liquida", StringComparison.Ordinal));

    public static bool EhCsv(string texto)
    {
        var linhas = Linhas(texto);
        if (linhas.Count < 2) return false;
        var sep = Separador(linhas[0]);
        if (sep is null) return false;
        var cab = Campos(linhas[0], sep.Value);
        return EhAvenue(cab) ||
               (Acha(cab, Data) >= 0 && (Acha(cab, Valor) >= 0 || Acha(cab, Credito) >= 0 || Acha(cab, Debito) >= 0));
    }

    public static OfxDocument Ler(string texto, string nomeArquivo)
    {
        var avisos = new List<string>();
        var linhas = Linhas(texto);
        var sep = Separador(linhas[0]) ?? ';';
        var cab = Campos(linhas[0], sep);
        if (EhAvenue(cab))
            return new OfxDocument("CSV", null, "USD", null, null, null, [],
                ["este é o extrato da Avenue (em dólar): ele entra pela tela Importar extrato Avenue, que também lê os eventos do exterior"]);
        int iData = Acha(cab, Data), iDesc = Acha(cab, Desc), iValor = Acha(cab, Valor),
            iCred = Acha(cab, Credito), iDeb = Acha(cab, Debito), iSaldo = Acha(cab, Saldo), iId = Acha(cab, Id);
        if (iData < 0 || (iValor < 0 && iCred < 0 && iDeb < 0))
            return new OfxDocument("CSV", null, "BRL", null, null, null, [],
                ["o CSV não tem as colunas que o BRABELIX reconhece (data e valor, ou data com crédito e débito): cabeçalho «" + string.Join(" · ", cab.Take(6)) + "»"]);
        // The fingerprint depends only on the normalised header, so two exports of the same bank
        // layout share it.
        var fingerprint = "csv:" + ExtratoDeArquivo.Hash("cab", string.Join("|", cab.Select(N))).Substring(4);

        var transacoes = new List<OfxTransacao>();
        var contador = new ExtratoDeArquivo.Contador("csv");
        decimal? saldoFinal = null;
        string? dtIni = null, dtFim = null;
        int iLado = Acha(cab, Lado), iMoeda = Acha(cab, Moeda);
        // Card layout is recognised only by exactly these three columns in this order; any extra
        // column makes the file be read as an account statement.
        bool cartao = cab.Length == 3 && N(cab[0]) == "date" && N(cab[1]) == "title" && N(cab[2]) == "amount";
        // An identifier that repeats within the file cannot serve as a unique id, so repeated ones
        // fall back to the counter-based id below; blank ids are ignored.
        var ids = iId < 0 ? new HashSet<string>() : linhas.Skip(1).Select(l => Campos(l, sep)).Where(ls => iId < ls.Length).Select(ls => ls[iId].Trim())
            .Where(x => x.Length > 0).GroupBy(x => x).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
        var moedas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 1; i < linhas.Count; i++)
        {
            if (linhas[i].Trim().Length == 0) continue;
            var c = Campos(linhas[i], sep);
            string C(int k) => k < 0 || k >= c.Length ? "" : c[k].Trim();
            // Só as colunas do cabeçalho: linha com a VÍRGULA decimal sem aspas vira coluna a mais e desloca tudo
            if (sep == ',' && c.Length > cab.Length) { avisos.Add($"linha {i + 1}: mais colunas que o cabeçalho (valor com vírgula sem aspas?) — a linha ficou fora"); continue; }
            var data = DataIso(C(iData));
            if (data is null) { if (c.Any(x => x.Trim().Length > 0)) avisos.Add($"linha {i + 1}: data ilegível «{C(iData)}»"); continue; }
            var desc = Regex.Replace(C(iDesc), @"\s+", " ");
            // Linha de SALDO: o saldo vem na coluna de saldo ou, sem ela, na de valor; não é lançamento
            if (Regex.IsMatch(desc, @"(?i)^saldo( (do dia|di[áa]rio|anterior|final|inicial|em conta))?$"))
            {
                // A balance row that carries no readable number keeps the previous balance rather
                // than clearing it.
                saldoFinal = Numero(iSaldo >= 0 ? C(iSaldo) : C(iValor)) is decimal sf ? sf : saldoFinal;
                continue;
            }
            // Saldo do DIA: em banco BR a descrição começa com «SALDO» (SDO_E_CTA_APLIC, SALDO TOTAL DISPONÍVEL DIA…)
            // e o valor é o acumulado, não um lançamento
            var nDesc = Regex.Replace(desc.ToUpperInvariant(), @"[\s\._]", "");
            if (nDesc.StartsWith("SALDO", StringComparison.Ordinal) || nDesc.StartsWith("SDOCTA", StringComparison.Ordinal) || nDesc.StartsWith("SDOECTA", StringComparison.Ordinal))
                continue;
            var valor = iValor >= 0 ? Numero(C(iValor)) : null;
            if (valor == null && (iCred >= 0 || iDeb >= 0))
            {
                var cred = iCred >= 0 ? Numero(C(iCred)) : null;
                var deb = iDeb >= 0 ? Numero(C(iDeb)) : null;
                // Debit is subtracted as an absolute value, so a debit column written as either
                // "50" or "-50" gives the same result: credit 0, debit 50 gives -50.
                if (cred != null || deb != null) valor = (cred ?? 0) - Math.Abs(deb ?? 0);
            }
            if (valor == null) { avisos.Add($"linha {i + 1}: valor ilegível"); continue; }
            // cartão de crédito tem 3 colunas: date,title,amount — o valor positivo é a COMPRA (a débito),
            // ao contrário do extrato de conta, onde o positivo é entrada
            if (cartao) valor = -valor;
            // Coluna de lado (D/C): valor positivo marcado como saída vira débito
            if (iLado >= 0 && valor > 0 && N(C(iLado)) is "d" or "deb" or "débito" or "debito" or "saída" or "saida" or "debit")
                valor = -valor;
            if (iMoeda >= 0 && C(iMoeda).Length > 0) moedas.Add(C(iMoeda).ToUpperInvariant());
            // The last row with a readable balance wins, so the reported final balance assumes the
            // rows are in chronological order.
            if (iSaldo >= 0) saldoFinal = Numero(C(iSaldo)) is decimal sf ? sf : saldoFinal;
            var idLinha = iId >= 0 ? C(iId) : "";
            // The counter receives the date, the upper-cased description and the formatted amount,
            // so identical rows on the same day still get distinct ids from their order of
            // appearance.
            var fitId = idLinha.Length > 0 && !ids.Contains(idLinha) ? "csvid:" + idLinha : contador.Id(data, desc.ToUpperInvariant(), ExtratoDeArquivo.Dinheiro((decimal)valor));
            transacoes.Add(new OfxTransacao(valor >= 0 ? "CREDIT" : "DEBIT", data, (decimal)valor, fitId, desc.Length > 0 ? desc : null));
            // Dates are ISO yyyy-MM-dd strings, so ordinal comparison orders them chronologically.
            dtIni = dtIni is null || string.CompareOrdinal(data, dtIni) < 0 ? data : dtIni;
            dtFim = dtFim is null || string.CompareOrdinal(data, dtFim) > 0 ? data : dtFim;
        }
        if (transacoes.Count == 0) avisos.Add("nenhum lançamento reconhecido no CSV");
        // When the file mixes currencies, the transactions are dropped and only the warning is
        // returned, so nothing from the file is imported.
        if (moedas.Count > 1)
            return new OfxDocument("CSV", fingerprint, "BRL", null, dtIni, dtFim, [],
                ["o CSV mistura moedas (" + string.Join(", ", moedas.OrderBy(m => m)) + "): exporte uma moeda por vez — cada uma vai para a conta dela"]);
        var moeda = moedas.Count == 1 ? moedas.First() : "BRL";
        // Extrato do Nubank que NÃO traz o banco no arquivo: identifica a conta pelo NOME do arquivo
        if (!cartao && moeda == "BRL")
        {
            var contaPeloNome = ContaDoNubankPeloNome(nomeArquivo);
            if (contaPeloNome != null)
                return new OfxDocument(BankIdDoNubank, contaPeloNome, moeda, saldoFinal, dtIni, dtFim, transacoes, avisos);
        }
        return new OfxDocument("CSV", fingerprint, moeda, saldoFinal, dtIni, dtFim, transacoes, avisos);
    }

    // NU_<conta>_<início>_<fim>.csv → a conta no formato que a importação compara: o último dígito vai depois do traço
    public static string? ContaDoNubankPeloNome(string? nomeArquivo)
    {
        var m = Regex.Match(Path.GetFileNameWithoutExtension(nomeArquivo ?? ""),
            @"^NU_(\d{5,12})_\d{1,2}[A-Z]{3}\d{4}_\d{1,2}[A-Z]{3}\d{4}", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        var numero = m.Groups[1].Value;
        // The last digit becomes the check digit: "123456789" becomes "12345678-9". The regex
        // guarantees at least five digits, so the slices never run past the ends.
        return numero[..^1] + "-" + numero[^1..];
    }
    /// <summary>
    /// Header cells and side markers are compared after trimming, stripping surrounding quotes and
    /// lowercasing, so "\"Data\"" matches "data".
    /// </summary>
    static string N(string s) => s.Trim().Trim('"').ToLowerInvariant();

    /// <summary>
    /// The order of the name list sets precedence: the first name found in the header wins, not the
    /// leftmost column. With both "data e hora" and "data", the former is chosen.
    /// </summary>
    static int Acha(string[] cab, string[] nomes)
    {
        for (var k = 0; k < nomes.Length; k++)
        {
            var i = Array.FindIndex(cab, c => N(c) == nomes[k]);
            if (i >= 0) return i;
        }
        return -1;
    }

    /// <summary>
    /// Blank lines are removed here, so the row numbers in warnings count only non-blank lines and
    /// can differ from the line numbers in the file.
    /// </summary>
    static List<string> Linhas(string texto) => [.. texto.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0)];

    // O separador é o que mais aparece no cabeçalho: ";", tab ou ","
    static char? Separador(string cabecalho)
    {
        (char c, int n) melhor = new (char c, int n)[] { (';', cabecalho.Count(c => c == ';')), ('\t', cabecalho.Count(c => c == '\t')), (',', cabecalho.Count(c => c == ',')) }
            .OrderByDescending(x => x.n).First();
        // If no candidate appears in the header, there is no separator. Ties go to ';', then tab,
        // because the sort is stable.
        return melhor.n == 0 ? null : melhor.c;
    }

    // Split por separador respeitando aspas (o Nubank manda "29/09/2025";"REC 2...";"Recarga de celular";-200,87)
    public static string[] Campos(string linha, char sep)
    {
        var campos = new List<string>();
        var atual = new StringBuilder();
        var aspa = false;
        for (var i = 0; i < linha.Length; i++)
        {
            var c = linha[i];
            if (aspa)
            {
                // Inside quotes, a doubled quote is an escaped literal quote; a single quote
                // closes the field.
                if (c == '"') { if (i + 1 < linha.Length && linha[i + 1] == '"') { atual.Append('"'); i++; } else aspa = false; }
                else atual.Append(c);
                continue;
            }
            if (c == '"') { aspa = true; continue; }
            if (c == sep) { campos.Add(atual.ToString()); atual.Clear(); continue; }
            atual.Append(c);
        }
        campos.Add(atual.ToString());
        return [.. campos];
    }

    // Só data coerente (entre 1900 e 2100); fora disso a linha fica como data ilegível
    static string? DataIso(string s)
    {
        var iso = DataCrua(s);
        // The ISO form compares ordinally, so these string bounds work as a date range.
        return iso is null || string.CompareOrdinal(iso, "1900-01-01") < 0 || string.CompareOrdinal(iso, "2100-12-31") > 0 ? null : iso;
    }

    static string? DataCrua(string s)
    {
        s = s.Trim().Trim('"');
        // Data aglutinada com o resto da linha (dd/MM/yyyy seguido de texto): a data é só o prefixo
        if (s.Length >= 10 && s[2] == '/' && s[5] == '/') s = s[..10];
        if (DateTime.TryParseExact(s, ["dd/MM/yyyy", "yyyy-MM-dd", "dd/MM/yy", "dd-MM-yyyy", "yyyy-MM-ddTHH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Data seguida de mais texto, como "2025-11-20  (CVV)": vale o prefixo yyyy-MM-dd
        if (s.Length >= 10 && DateTime.TryParseExact(s[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return null;
    }

    // "1.234,56" / "-200,87" / "R$ 8878,83" / "8878.83" / "(1.234,56)" / "0,99D" (D/C como sufixo, extrato do B.Inter)
    public static decimal? Numero(string s)
    {
        s = s.Trim().Trim('"').Replace("R$", "").Replace("\u00a0", "").Replace(" ", "");
        if (s.Length == 0 || s == "-") return null;
        var negativo = s.StartsWith("(") && s.EndsWith(")");
        if (negativo) s = s[1..^1];
        // The marker must touch a digit or a minus sign, so words like "Crédito" are not taken as
        // a C prefix.
        if (Regex.IsMatch(s, @"^[DdCc][\d\-]") || Regex.IsMatch(s, @"\d[DdCc]$"))
        {
            // D/C como prefixo ou sufixo: D inverte o sinal
            var debito = s.StartsWith("D", StringComparison.OrdinalIgnoreCase) || s.EndsWith("D", StringComparison.OrdinalIgnoreCase);
            s = s.Trim('D', 'd', 'C', 'c');
            // A debit marker inside parentheses turns the value positive again, because two
            // negatives cancel.
            if (debito) negativo = !negativo;
        }
        // When the last separator is a dot, the comma is a thousands separator: "1,234.56" becomes
        // 1234.56. Otherwise the comma is the decimal mark: "1.234,56" becomes 1234.56.
        if (s.Contains(',') && s.Contains('.') && s.LastIndexOf('.') > s.LastIndexOf(','))
            s = s.Replace(",", "");
        else if (s.Contains(','))
            s = s.Replace(".", "").Replace(',', '.');
        else if (Regex.IsMatch(s, @"^-?\d{1,3}(\.\d{3})+$"))
            s = s.Replace(".", "");
        return decimal.TryParse(s, System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? (negativo ? -v : v) : null;
    }

    // CSV é texto: qualquer byte nulo denuncia um arquivo binário (Excel .xlsx renomeado para .csv)
    public static bool EhTexto(byte[] b)
    {
        if (b.Length == 0) return false;
        if (b.Length >= 2 && ((b[0] == 0xFF && b[1] == 0xFE) || (b[0] == 0xFE && b[1] == 0xFF))) return true; // BOM UTF-16
        // Only the first 512 bytes are scanned. A file with a UTF-16 BOM is accepted even though
        // it contains zero bytes.
        return !b.Take(Math.Min(b.Length, 512)).Any(x => x == 0);
    }

    public static bool EhOfx(string texto) => texto.IndexOf("<OFX", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                              texto.IndexOf("OFXHEADER", StringComparison.OrdinalIgnoreCase) >= 0;

    static readonly string[] Data = ["data e hora", "data lançamento", "data lancamento", "data do lançamento", "data", "date", "dt"];
    static readonly string[] Desc = ["descrição", "descricao", "histórico", "historico", "lançamento", "lancamento", "description", "memo", "título", "titulo", "detalhe", "title"];
    static readonly string[] Lado = ["tipo", "d/c", "dc", "c/d", "natureza", "deb_cred", "debito/credito", "débito/crédito", "sinal"];
    static readonly string[] Moeda = ["moeda", "currency"];
    static readonly string[] Valor = ["valor", "valor (r$)", "value", "amount", "montante", "quantia"];
    static readonly string[] Credito = ["crédito", "credito", "entrada", "entradas", "credit"];
    static readonly string[] Debito = ["débito", "debito", "saída", "saida", "saídas", "saidas", "debit"];
    static readonly string[] Saldo = ["saldo", "balance"];
    static readonly string[] Id = ["identificador", "id", "documento", "nº documento", "numero documento", "fitid", "referência", "referencia"];
}

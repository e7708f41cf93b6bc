/*
 * Fetches institution logos from Open Finance connectors, stores them in SQLite, and resolves an
 * account or institution to a brand of image, vector drawing or two-letter monogram.
 * GuardarDosConectoresAsync downloads and validates images into logo_instituicao. Ler loads that
 * table, the accounts and the import mappings into a resolver instance, and DaConta and
 * DaInstituicao then try a stored image, a packaged logo by code or name, and finally a monogram.
 * The package manifest, package files, stored images and parsed SVG drawings are cached in static
 * dictionaries shared by all instances and guarded by the single lock _trava.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// Baixa os logotipos dos conectores do Open Finance (campo <c>data.imageUrl</c> da
/// Pluggy) para guardá-los na tabela <c>logo_instituicao</c>.
/// </summary>
/// <remarks>
/// O endereço da imagem vem da API: nunca é chutado (buscar no Google associaria o
/// banco errado) e só é aceito se for <c>https</c> em <c>pluggy.ai</c>. O aceite do
/// arquivo é pelo conteúdo, não pela extensão — a Pluggy serve SVG a partir de um
/// endereço que não termina em <c>.svg</c>.
/// </remarks>
public sealed class LogosDasInstituicoes
{
    public static bool UrlPermitida(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps
        && (u.Host.Equals("pluggy.ai", StringComparison.OrdinalIgnoreCase)
            || u.Host.EndsWith(".pluggy.ai", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Upper bound in bytes (524288) on a downloaded image; larger or empty downloads are discarded
    /// before their type is checked.
    /// </summary>
    public const int MaiorImagem = 512 * 1024;

    /// <summary>
    /// Fallback colour for manifest entries, stored rows and monograms without a usable colour;
    /// Claro uses the same value, without the '#', when a colour can't be read.
    /// </summary>
    public const string CorNeutra = "#64748B";

    /// <summary>
    /// Stored in the tipo column and compared there to choose between a vector drawing and raw
    /// bytes.
    /// </summary>
    public const string TipoSvg = "image/svg+xml";

    /// <summary>
    /// Decide o tipo pelo conteúdo — a Pluggy serve SVG a partir de um endereço que
    /// não termina em <c>.svg</c>, então o nome do arquivo não diz nada.
    /// </summary>
    public static string? TipoPelosBytes(byte[] b)
    {
        // The first four bytes are checked against the PNG signature and three bytes against the
        // JPEG start marker; anything else is only tested as SVG text.
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
            return "image/png";
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF)
            return "image/jpeg";
        // Only the first 1024 bytes are decoded, and a leading BOM and whitespace are trimmed; an
        // empty array decodes to an empty string and yields null.
        var inicio = Encoding.UTF8.GetString(b, 0, Math.Min(b.Length, 1024)).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        // SVG needs both an accepted opening (XML declaration, svg tag or comment) and a "<svg"
        // somewhere in that prefix, so an XML file with no svg element in its first kilobyte is
        // refused.
        return (inicio.StartsWith("<?xml", StringComparison.Ordinal)
                || inicio.StartsWith("<svg", StringComparison.Ordinal)
                || inicio.StartsWith("<!--", StringComparison.Ordinal))
            && inicio.Contains("<svg", StringComparison.Ordinal) ? TipoSvg : null;
    }

    /// <summary>
    /// Guarda o logotipo e a cor de cada conector. Leva junto a cor e o endereço já
    /// gravados: se a imagem já está baixada e nada mudou, o conector é pulado.
    /// </summary>
    public static async Task<int> GuardarDosConectoresAsync(SqliteConnection conn,
        IEnumerable<ItemOf> itens, Func<string, CancellationToken, Task<ImagemBaixada?>> baixar,
        string agoraIso, CancellationToken ct = default)
    {
        // Counts only rows written with a new image; colour-only updates are not counted.
        var baixados = 0;
        // Existing rows keyed by chave, case-insensitive, holding the source address, whether an
        // image is stored, and the colour.
        Dictionary<string, (string? url, bool comImagem, string? cor)> ja;
        try
        {
            ja = conn.Query<(string chave, string? url, long comImagem, string? cor)>(
                    "SELECT chave, url_origem, imagem IS NOT NULL, cor FROM logo_instituicao")
                .ToDictionary(x => x.chave, x => (x.url, x.comImagem == 1, x.cor), StringComparer.OrdinalIgnoreCase);
        }
        catch (SqliteException)
        {
            // If the table can't be read, nothing is written and the call reports zero.
            return 0;
        }
        // Connectors are grouped by trimmed name, ignoring case, and only the first item of each
        // group is used, so one connector is processed at most once per call.
        foreach (var item in itens.Where(i => !string.IsNullOrWhiteSpace(i.Conector))
                     .GroupBy(i => i.Conector!.Trim(), StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
        {
            var chave = "of:" + item.Conector!.Trim();
            var cor = NormalizarCor(item.CorPrimaria);
            var url = UrlPermitida(item.ImagemUrl) ? item.ImagemUrl : null;
            // When the key is absent, antes holds default values (null url, no image, null
            // colour). Example: a stored row with the same address, an image and colour #112233,
            // against an item with the same address and colour, is skipped with no download.
            if (ja.TryGetValue(chave, out var antes)
                && antes.url == url && (antes.comImagem || url is null) && antes.cor == cor)
                continue;
            // An item with neither an accepted address nor a readable colour has nothing to store.
            if (url is null && cor is null)
                continue;
            byte[]? bytes = null; string? tipo = null;
            // Downloads only when the address changed or no image is stored yet; a colour-only
            // change reaches the write below with bytes still null.
            if (url is not null && (antes.url != url || !antes.comImagem))
            {
                try
                {
                    // A result is kept only if it has 1 to MaiorImagem bytes, a type recognised by
                    // TipoPelosBytes and, for SVG, a drawing that LogoVetorial.Ler can read.
                    var imagem = await baixar(url, ct);
                    if (imagem?.Bytes is { Length: > 0 and <= MaiorImagem } dados
                        && TipoPelosBytes(dados) is { } t
                        && (t != TipoSvg || LogoVetorial.Ler(dados) is not null))
                    {
                        (bytes, tipo) = (dados, t);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { /* imagem indisponível não derruba o cadastro */ }
                // After a failed download, a row that exists with no recorded address and the same
                // colour has nothing new, so the write is skipped.
                if (bytes is null && antes.url is null && ja.ContainsKey(chave) && antes.cor == cor)
                    continue;
            }
            try
            {
                // url_origem is written only together with an image, so an address whose download
                // failed stays unrecorded and is tried again on the next call.
                if (bytes is not null)
                {
                    // The lowercase hex SHA-256 of the bytes becomes resumo, the key later used by
                    // ImagemDaBase and Vetor to read and cache the image.
                    var resumo = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                    conn.Execute("""
                        INSERT INTO logo_instituicao (chave, nome, conector_id, url_origem, tipo, imagem, resumo, cor, baixado_em)
                        VALUES (@chave, @nome, @conectorId, @url, @tipo, @bytes, @resumo, @cor, @agora)
                        ON CONFLICT(chave) DO UPDATE SET nome=excluded.nome, conector_id=excluded.conector_id, url_origem=excluded.url_origem, tipo=excluded.tipo,
                            imagem=excluded.imagem, resumo=excluded.resumo, cor=excluded.cor, baixado_em=excluded.baixado_em
                        """, new { chave, nome = item.Conector.Trim(), conectorId = item.ConectorId, url, tipo, bytes, resumo, cor, agora = agoraIso });
                    // A SqliteException on either write is swallowed, so one failing connector
                    // does not stop the others.
                    baixados++;
                }
                else
                {
                    // sem imagem, a linha antiga (se houver) já serve: anula-la
                    // trocaria um logotipo bom por nada
                    conn.Execute("""
                        INSERT INTO logo_instituicao (chave, nome, conector_id, url_origem, tipo, imagem, resumo, cor, baixado_em)
                        VALUES (@chave, @nome, @conectorId, NULL, NULL, NULL, NULL, @cor, @agora)
                        ON CONFLICT(chave) DO UPDATE SET nome=excluded.nome, conector_id=excluded.conector_id, cor=excluded.cor
                        """, new { chave, nome = item.Conector.Trim(), conectorId = item.ConectorId, cor, agora = agoraIso });
                }
            }
            catch (SqliteException)
            {
            }
        }
        return baixados;
    }

    /// <summary>Palavras ignoradas ao tirar as iniciais do nome.</summary>
    private static readonly HashSet<string> Vazias = new(StringComparer.OrdinalIgnoreCase)
    {
        "banco", "bco", "de", "do", "da", "dos", "das", "e", "s.a.", "s.a", "sa", "s/a",
        "ltda", "ip", "-", "instituicao", "pagamento", "pagamentos",
    };

    /// <summary>
    /// Contents of embedded package files by file name; a missing resource is not cached and is
    /// looked up again on each call.
    /// </summary>
    private static readonly Dictionary<string, byte[]> _arquivosDoPacote = new(StringComparer.Ordinal);
    /// <summary>
    /// Single lock shared by all static caches here, including the lazy manifest load.
    /// </summary>
    private static readonly object _trava = new();
    /// <summary>
    /// Stored image bytes keyed by resumo, shared across resolver instances.
    /// </summary>
    private static readonly Dictionary<string, byte[]> _imagensDaBase = new(StringComparer.Ordinal);
    /// <summary>
    /// Parsed drawings keyed by resumo or "pacote:"+file; null results are cached too, so an
    /// unreadable SVG is parsed once.
    /// </summary>
    private static readonly Dictionary<string, DesenhoDoLogo?> _vetores = new(StringComparer.Ordinal);

    private static IReadOnlyList<LogoDoPacote>? _pacote;

    /// <summary>
    /// As instituições do manifesto embarcado no pacote, lidas uma vez só.
    /// </summary>
    public static IReadOnlyList<LogoDoPacote> Pacote
    {
        get
        {
            lock (_trava)
            {
                // The manifest is parsed once under the lock; if the resource is absent an empty
                // list is cached and returned from then on.
                if (_pacote is not null)
                    return _pacote;
                var lista = new List<LogoDoPacote>();
                using var fluxo = typeof(LogosDasInstituicoes).Assembly.GetManifestResourceStream("BRABELIX.Logos.manifesto.json");
                if (fluxo is not null)
                {
                    using var doc = JsonDocument.Parse(fluxo);
                    foreach (var k in doc.RootElement.GetProperty("instituicoes").EnumerateArray())
                    {
                        // Missing chave, nome or origem become empty strings, an unreadable colour
                        // becomes CorNeutra, and oficial is true only for a JSON true value.
                        lista.Add(new LogoDoPacote(Texto(k, "chave") ?? "", Texto(k, "nome") ?? "",
                            Lista(k, "codigos"), Lista(k, "apelidos"),
                            NormalizarCor(Texto(k, "cor")) ?? CorNeutra, Texto(k, "arquivo"), Texto(k, "origem") ?? "",
                            k.TryGetProperty("oficial", out var oficial) && oficial.ValueKind == JsonValueKind.True,
                            Texto(k, "iniciais")));
                    }
                }
                return _pacote = lista;
            }

            // Missing or non-array properties give an empty list, and non-string elements are
            // dropped.
            static IReadOnlyList<string> Lista(JsonElement g, string n)
            {
                if (!g.TryGetProperty(n, out var a) || a.ValueKind != JsonValueKind.Array)
                    return Array.Empty<string>();
                return a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList();
            }
        }
    }

    /// <summary>
    /// Null when the property is absent or not a JSON string.
    /// </summary>
    internal static string? Texto(JsonElement e, string n) =>
        e.TryGetProperty(n, out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null;

    /// <summary>
    /// Um arquivo do pacote, lido uma vez só e posto no cache.
    /// </summary>
    public static byte[]? ArquivoDoPacote(string? arquivo)
    {
        // Resource names are "BRABELIX.Logos." followed by the file name.
        if (string.IsNullOrWhiteSpace(arquivo))
            return null;
        lock (_trava)
        {
            if (_arquivosDoPacote.TryGetValue(arquivo, out var guardado))
                return guardado;
            using var fluxo = typeof(LogosDasInstituicoes).Assembly.GetManifestResourceStream("BRABELIX.Logos." + arquivo);
            if (fluxo is null)
                return null;
            using var ms = new MemoryStream();
            fluxo.CopyTo(ms);
            return _arquivosDoPacote[arquivo] = ms.ToArray();
        }
    }

    /// <summary>
    /// Both sides go through NormalizarCodigo, so "001" in the manifest matches a code given as
    /// "1".
    /// </summary>
    public static LogoDoPacote? DoPacotePorCodigo(string? codigo)
    {
        var chave = NormalizarCodigo(codigo);
        return chave is null ? null : Pacote.FirstOrDefault(p => p.Codigos.Any(x => NormalizarCodigo(x) == chave));
    }

    /// <summary>
    /// Matching is on accent-stripped uppercase text, against both the NomeDaInstituicao form and
    /// the raw trimmed name. An alias matches on equality or as a whole leading word, so alias
    /// "Itaú" matches "ITAU UNIBANCO" but not "ITAUSA".
    /// </summary>
    public static LogoDoPacote? DoPacotePorNome(string? nome)
    {
        if (string.IsNullOrWhiteSpace(nome))
            return null;
        var alvo = SemAcento(ArvoreDoPatrimonio.NomeDaInstituicao(nome)).ToUpperInvariant();
        var bruto = SemAcento(nome.Trim()).ToUpperInvariant();
        return Pacote.FirstOrDefault(p => p.Apelidos.Any(a =>
        {
            var x = SemAcento(a).ToUpperInvariant();
            return alvo == x || bruto == x
                || alvo.StartsWith(x + " ", StringComparison.Ordinal)
                || bruto.StartsWith(x + " ", StringComparison.Ordinal);
        }));
    }

    /// <summary>
    /// Only ASCII digits are accepted and leading zeros are dropped: "001" gives "1", "000" gives
    /// "0", while "", "12a" and null give null.
    /// </summary>
    public static string? NormalizarCodigo(string? codigo)
    {
        var t = (codigo ?? "").Trim();
        if (t.Length == 0 || !t.All(char.IsAsciiDigit))
            return null;
        t = t.TrimStart('0');
        return t.Length == 0 ? "0" : t;
    }

    /// <summary>
    /// Requires LogoVetorial.Rgb to accept the value and the text without '#' to have 3 or 6
    /// characters, so a four-character "#1234" is rejected even if Rgb reads it; the result is "#"
    /// plus Rgb's hex.
    /// </summary>
    public static string? NormalizarCor(string? cor)
    {
        var hex = string.IsNullOrWhiteSpace(cor) ? null : LogoVetorial.Rgb(cor);
        if (string.IsNullOrWhiteSpace(cor)
            || hex is null
            || cor.Trim().TrimStart('#').Length is not (3 or 6))
            return null;
        return "#" + hex;
    }

    /// <summary>
    /// Uses the Rec. 601 luma weights on Rgb's six hex digits. CorNeutra 64748B gives 0.299·100 +
    /// 0.587·116 + 0.114·139 ≈ 113.8, not light, while FFFFFF gives 255, light.
    /// </summary>
    public static bool Claro(string? cor)
    {
        var h = LogoVetorial.Rgb(cor) ?? "64748B";
        var r = Convert.ToInt32(h[..2], 16);
        var g = Convert.ToInt32(h[2..4], 16);
        var b = Convert.ToInt32(h[4..6], 16);
        return (0.299 * r + 0.587 * g + 0.114 * b) > 170;
    }

    /// <summary>
    /// Decomposes to form D and drops the combining marks, so "Itaú" becomes "Itau".
    /// </summary>
    private static string SemAcento(string s) => new(s.Normalize(NormalizationForm.FormD).Where(c =>
        CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());

    /// <summary>
    /// Duas letras do nome, para o quadrado-fallback.
    /// </summary>
    public static string Iniciais(string? nome)
    {
        // "Banco do Brasil S.A." splits into Banco, do, Brasil and S.A.; all but Brasil are in
        // Vazias, so the single word gives "Br". "Caixa Econômica Federal" gives "CE". If every
        // word is in Vazias, as with "Banco", the unfiltered words are used and give "Ba". No
        // words at all gives "?".
        var palavras = Regex(nome).Where(p => !Vazias.Contains(SemAcento(p))).ToList();
        if (palavras.Count == 0)
            palavras = Regex(nome).ToList();
        if (palavras.Count == 0)
            return "?";
        return palavras.Count == 1
            ? (palavras[0].Length == 1 ? palavras[0].ToUpperInvariant() : char.ToUpperInvariant(palavras[0][0]) + palavras[0].Substring(1, 1).ToLowerInvariant())
            : string.Concat(palavras.Take(2).Select(p => char.ToUpperInvariant(p[0])));
    }

    /// <summary>
    /// A word starts with a letter or digit and may go on with letters, digits, dots, apostrophes
    /// and slashes, so "S.A." and "S/A" stay whole.
    /// </summary>
    private static IEnumerable<string> Regex(string? s) =>
        System.Text.RegularExpressions.Regex.Matches(s ?? "", @"[\p{L}\p{N}][\p{L}\p{N}.'/]*").Select(m => m.Value);

    /// <summary>
    /// Stored rows by chave, case-insensitive; with the other dictionaries below, filled once by
    /// Ler and then only read.
    /// </summary>
    private readonly Dictionary<string, LinhaDaBase> _daBase = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<long, ContaDaBase> _contas = new();
    /// <summary>
    /// Connector name per account, taken from "of:" import keys.
    /// </summary>
    private readonly Dictionary<long, string> _conectorDaConta = new();
    /// <summary>
    /// Normalised bank code per account, taken from import keys that start with digits.
    /// </summary>
    private readonly Dictionary<long, string> _bankIdDaConta = new();
    /// <summary>
    /// Kept so that image bytes are read lazily by ImagemDaBase; null means no stored image can be
    /// loaded.
    /// </summary>
    private readonly SqliteConnection? _conn;

    private LogosDasInstituicoes(SqliteConnection? conn) => _conn = conn;

    public static LogosDasInstituicoes Ler(SqliteConnection? conn)
    {
        var resolver = new LogosDasInstituicoes(conn);
        // With no connection the resolver stays empty, so only Resolver's package and monogram
        // paths can produce a brand.
        if (conn is null)
            return resolver;
        try
        {
            foreach (var l in conn.Query<LinhaDaBase>(
                         "SELECT chave AS Chave, nome AS Nome, tipo AS Tipo, resumo AS Resumo, cor AS Cor FROM logo_instituicao"))
                resolver._daBase[l.Chave] = l;
        }
        catch (SqliteException)
        {
        }

        try
        {
            // If the join with instituicao fails, the plain query below still loads the accounts,
            // with null BACEN code and name.
            foreach (var c in conn.Query<ContaDaBase>(
                         "SELECT c.id AS Id, c.nome AS Nome, c.instituicao AS Instituicao, i.codigo AS CodigoBacen, i.nome_curto AS NomeBacen FROM conta c LEFT JOIN instituicao i ON i.id = c.instituicao_id"))
                resolver._contas[c.Id] = c;
        }
        catch (SqliteException)
        {
            try
            {
                foreach (var c in conn.Query<ContaDaBase>(
                             "SELECT id AS Id, nome AS Nome, instituicao AS Instituicao, NULL AS CodigoBacen, NULL AS NomeBacen FROM conta"))
                    resolver._contas[c.Id] = c;
            }
            catch (SqliteException)
            {
            }
        }

        try
        {
            foreach (var (chaveOrigem, contaId) in conn.Query<(string chave_origem, long conta_id)>(
                         "SELECT chave_origem, conta_id FROM mapeamento_import"))
            {
                // "of:<connector>|..." yields the text between "of:" and the first '|'; sep > 3
                // requires that text to be non-empty.
                if (chaveOrigem.StartsWith("of:", StringComparison.Ordinal))
                {
                    var sep = chaveOrigem.IndexOf('|');
                    if (sep > 3)
                        resolver._conectorDaConta.TryAdd(contaId, chaveOrigem[3..sep]);
                }
                else
                {
                    var sep = chaveOrigem.IndexOf('|');
                    // Other keys yield their part before the first '|' if it normalises to a code;
                    // TryAdd keeps the first mapping found for each account.
                    if (sep > 0 && NormalizarCodigo(chaveOrigem[..sep]) is { } code)
                        resolver._bankIdDaConta.TryAdd(contaId, code);
                }
            }
        }
        catch (SqliteException)
        {
        }

        return resolver;
    }

    /// <summary>
    /// A marca de uma conta da base, pelo conector, pela instituição e pelo código do BACEN.
    /// </summary>
    public MarcaDaInstituicao? DaConta(long contaId)
    {
        if (!_contas.TryGetValue(contaId, out var c))
            return null;
        _conectorDaConta.TryGetValue(contaId, out var conector);
        _bankIdDaConta.TryGetValue(contaId, out var bankId);
        return Resolver(conector, c.Instituicao, bankId, c.CodigoBacen, c.NomeBacen);
    }

    /// <summary>
    /// A marca de uma instituição dado o nome dela e as contas que a contêm: a da
    /// primeira conta que não for monograma; senão o primeiro monograma, ou a marca
    /// pelo nome.
    /// </summary>
    public MarcaDaInstituicao? DaInstituicao(string? nome, IEnumerable<long> contas)
    {
        // "Outras" and blank names get no brand.
        if (string.IsNullOrWhiteSpace(nome) || nome == "Outras")
            return null;
        MarcaDaInstituicao? monograma = null;
        foreach (var contaId in contas)
        {
            var marca = DaConta(contaId);
            if (marca is null)
                continue;
            if (!marca.EhMonograma)
                return marca;
            monograma ??= marca;
        }
        // A monogram from an account is preferred to one resolved from the name alone.
        return monograma ?? Resolver(null, nome, null, null, null);
    }

    /// <returns>A marca de uma conta: a imagem guardada na base para o conector, o
    /// logotipo do pacote pelo código ou pelo nome, ou o monograma com as iniciais.</returns>
    private MarcaDaInstituicao? Resolver(string? conector, string? instituicao, string? bankId, string? codigoBacen, string? nomeBacen)
    {
        LinhaDaBase? daBase = null;
        // The connector is tried before the institution name, each as "of:"+trimmed value.
        foreach (var valor in new[] { conector, instituicao })
        {
            if (!string.IsNullOrWhiteSpace(valor)
                && _daBase.TryGetValue("of:" + valor.Trim(), out var daInst))
            {
                daBase = daInst;
                break;
            }
        }
        // Rows written without an image have null tipo and resumo and only give their name and
        // colour to the monogram below.
        if (daBase?.Tipo is not null && daBase.Resumo is not null)
        {
            var marcaBase = DaBase(daBase);
            if (marcaBase is not null)
                return marcaBase;
        }
        // Codes are tried before names: import bank code, BACEN code, then connector, institution
        // and BACEN name.
        var cat = DoPacotePorCodigo(bankId)
              ?? DoPacotePorCodigo(codigoBacen)
              ?? DoPacotePorNome(conector)
              ?? DoPacotePorNome(instituicao)
              ?? DoPacotePorNome(nomeBacen);
        if (cat is not null)
        {
            // A package entry with no usable file falls through, so the monogram below can still
            // take the colour of a stored row.
            var doPacote = DoPacote(cat);
            if (!doPacote.EhMonograma)
                return doPacote;
        }

        // Stored name, package name, then the first non-blank given name; with none, no brand is
        // returned.
        var nomeBase = daBase?.Nome ?? cat?.Nome ?? FirstNome(conector, instituicao, nomeBacen);
        if (nomeBase is null)
            return null;
        // The stored row's colour wins over the package's.
        var cor = daBase?.Cor ?? cat?.Cor ?? CorNeutra;
        var nome = cat?.Nome ?? ArvoreDoPatrimonio.NomeDaInstituicao(nomeBase);
        return new MarcaDaInstituicao(nome, cat?.Iniciais ?? Iniciais(nome), cor, "monograma", null, null, null);
    }

    /// <summary>O primeiro valor não vazio, sem espaço em volta.</summary>
    private static string? FirstNome(params string?[] nomes) =>
        nomes.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))?.Trim();

    /// <summary>
    /// A marca com a imagem guardada na base; nula se a imagem não está lá ou se o
    /// SVG não se lê.
    /// </summary>
    private MarcaDaInstituicao? DaBase(LinhaDaBase linha)
    {
        // resumo is non-null here because Resolver calls this only after checking it.
        var bytes = ImagemDaBase(linha.Resumo!);
        if (bytes is null)
            return null;
        var nome = ArvoreDoPatrimonio.NomeDaInstituicao(linha.Nome);
        var cor = linha.Cor ?? CorNeutra;
        if (linha.Tipo == TipoSvg)
        {
            // A stored SVG that can't be read gives null, and Resolver then tries the package.
            var vetor = Vetor(linha.Resumo!, bytes);
            if (vetor is null)
                return null;
            return new MarcaDaInstituicao(nome, Iniciais(nome), cor, "open-finance", null, vetor, linha.Resumo);
        }

        return new MarcaDaInstituicao(nome, Iniciais(nome), cor, "open-finance", bytes, null, linha.Resumo);
    }

    /// <summary>
    /// Lê a imagem da base uma vez só e a põe em cache, pelo resumo.
    /// </summary>
    private byte[]? ImagemDaBase(string resumo)
    {
        lock (_trava)
        {
            // The query runs outside the lock; two threads may both read the same resumo, and both
            // then store bytes under that same key.
            if (_imagensDaBase.TryGetValue(resumo, out var guardada))
                return guardada;
        }
        if (_conn is null)
            return null;
        try
        {
            var imagem = _conn.ExecuteScalar<byte[]>(
                "SELECT imagem FROM logo_instituicao WHERE resumo=@resumo LIMIT 1", new { resumo });
            // Null results are not cached, so a missing image is queried again on the next call.
            if (imagem is null)
                return null;
            lock (_trava)
                _imagensDaBase[resumo] = imagem;
            return imagem;
        }
        catch (SqliteException)
        {
            return null;
        }
    }

    /// <summary>
    /// O desenho de um SVG, lido uma vez só por resumo (também quando não se lê).
    /// </summary>
    private static DesenhoDoLogo? Vetor(string resumo, byte[] svg)
    {
        // The lock is released during parsing, so the same SVG may be parsed twice at once; both
        // results go under the same key.
        lock (_trava)
        {
            if (_vetores.TryGetValue(resumo, out var guardado))
                return guardado;
        }
        var desenho = LogoVetorial.Ler(svg);
        lock (_trava)
            _vetores[resumo] = desenho;
        return desenho;
    }

    /// <summary>
    /// A marca de uma instituição do pacote: o SVG ou a imagem do arquivo, ou o
    /// monograma quando não há arquivo que sirva.
    /// </summary>
    public static MarcaDaInstituicao DoPacote(LogoDoPacote p)
    {
        var bytes = ArquivoDoPacote(p.Arquivo);
        // The file extension decides SVG here, unlike downloaded images, which are typed by
        // content.
        if (bytes is not null && p.Arquivo!.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
        {
            var resumo = "pacote:" + p.Arquivo;
            var desenho = Vetor(resumo, bytes);
            if (desenho is not null)
                return new MarcaDaInstituicao(p.Nome, p.Iniciais, p.Cor, "pacote", null, desenho, resumo);
            // An unreadable packaged SVG is not used as raw bytes; the entry becomes a monogram.
            bytes = null;
        }
        if (bytes is not null)
            return new MarcaDaInstituicao(p.Nome, p.Iniciais, p.Cor, "pacote", bytes, null, "pacote:" + p.Arquivo);
        return new MarcaDaInstituicao(p.Nome, p.Iniciais, p.Cor, "monograma", null, null, null);
    }

    /// <summary>
    /// Dapper fills this from the column aliases in Ler's query; Tipo and Resumo are null for rows
    /// stored without an image.
    /// </summary>
    private sealed record LinhaDaBase(string Chave, string? Nome, string? Tipo, string? Resumo, string? Cor);

    /// <summary>
    /// CodigoBacen and NomeBacen are null when the join with instituicao could not be run.
    /// </summary>
    private sealed record ContaDaBase(long Id, string? Nome, string? Instituicao, string? CodigoBacen, string? NomeBacen);
}

using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// Acha proventos (JCP, dividendo, rendimento de FII/Fiagro) nas transações do Open Finance e nos
/// lançamentos da categoria do JCP, liga cada um ao ativo e os registra na carteira.
/// </summary>
public sealed class ProventosDoOpenFinance
{
    private readonly SqliteConnection _c;
    /// <summary>Código da categoria do JCP.</summary>
    public const string CodigoJcp = "V2-15-02-02";

    public ProventosDoOpenFinance(SqliteConnection c) => _c = c;

    /// <summary>«JUROS S/ CAPITAL», «JUROS SOBRE CAPITAL» ou «JCP» como palavra inteira.</summary>
    private static readonly Regex Jcp = new("JUROS\\s+S(OBRE|/)\\s*CAPITAL|\\bJCP\\b", RegexOptions.Compiled);
    private static readonly Regex Dividendo = new("DIVIDEND", RegexOptions.Compiled);
    // «RENDIMENTO … S/ FII» ou «S/ FII … RENDIMENTO».
    private static readonly Regex Rendimento = new("RENDIMENTO.*\\bS/\\s*(FII|FIAGRO)\\b|\\bS/\\s*(FII|FIAGRO)\\b.*RENDIMENTO", RegexOptions.Compiled);
    /// <summary>
    /// Four letters and one or two digits as a whole word, e.g. PETR4 or TAEE11.
    /// </summary>
    private static readonly Regex Ticker = new(@"\b([A-Z]{4}\d{1,2})\b", RegexOptions.Compiled);
    /// <summary>O trecho que vem depois do «S/» na descrição.</summary>
    // Lazy, pra parar no primeiro separador.
    private static readonly Regex DepoisDoS = new(@"S/\s*(?:FII|FIAGRO)?\s*([A-Z0-9 ]+?)(?:\s{2,}|\s+CI\b|\s+-|\s+(?:ON|PN|UNT)\b|$)", RegexOptions.Compiled);

    /// <summary>O tipo de provento pela descrição; null quando o texto não é de provento.</summary>
    public static string? TipoPeloTexto(string descricao)
    {
        var t = (descricao ?? "").ToUpperInvariant();
        // «BTC REMUNERA» e «ALUGUEL» são renda do aluguel de ações, não provento.
        if (t.Contains("BTC") || t.Contains("ALUGUEL") || t.Contains("REMUNERA")) return null;
        if (Jcp.IsMatch(t)) return "jcp";
        if (Dividendo.IsMatch(t)) return "dividendo";
        if (Rendimento.IsMatch(t)) return "rendimento";
        return null;
    }

    /// <summary>Acha o ativo pelo texto: ticker na descrição primeiro; sem ele, o trecho depois do «S/».</summary>
    public long? AtivoPeloTexto(string descricao, out string? ticker)
    {
        var t = descricao.ToUpperInvariant();
        ticker = Ticker.Match(t) is { Success: true } m ? m.Groups[1].Value : null;
        if (ticker is not null)
            return _c.ExecuteScalar<long?>("SELECT id FROM ativo WHERE ticker = @t", new { t = ticker });
        if (DepoisDoS.Match(t) is not { Success: true } d) return null;
        var nome = d.Groups[1].Value.Trim();
        // Fewer than three characters would match too many names in the LIKE searches.
        if (nome.Length < 3) return null;
        var prefixo = nome.Split(' ')[0];
        // A four-letter prefix is tried as a ticker root plus one or two characters, e.g. PETR for
        // PETR4 or PETR11; only a single hit is taken.
        var deRaiz = prefixo.Length == 4
            ? _c.Query<(long Id, string Ticker)>(
                    "SELECT id AS Id, ticker AS Ticker FROM ativo WHERE ticker LIKE @r || '__' OR ticker LIKE @r || '_'",
                    new { r = prefixo })
                .ToList()
            : [];
        if (deRaiz.Count == 1) { ticker = deRaiz[0].Ticker; return deRaiz[0].Id; }
        // 1) Carteira, pelo nome do ativo.
        var daCarteira = _c.Query<(long Id, string Ticker)>(
                "SELECT id AS Id, ticker AS Ticker FROM ativo WHERE upper(nome) LIKE '%' || @nome || '%'",
                new { nome })
            .ToList();
        if (daCarteira.Count == 1) { ticker = daCarteira[0].Ticker; return daCarteira[0].Id; }
        // 2) Catálogo, pelo nome ou pela raiz do ticker.
        var noCatalogo = _c.Query<string>(
                @"SELECT ticker FROM catalogo_ativo
                   WHERE upper(nome) LIKE '%' || @nome || '%'
                      OR ticker LIKE @r || '%'",
                new { nome, r = prefixo })
            .Distinct()
            .ToList();
        if (noCatalogo.Count == 1)
        {
            ticker = noCatalogo[0];
            return _c.ExecuteScalar<long?>("SELECT id FROM ativo WHERE ticker = @t", new { t = ticker });
        }
        // 3) Vários no catálogo: vale o único que já está na carteira.
        if (noCatalogo.Count > 1)
        {
            // Loads every asset and filters in memory against the catalogue hits.
            var emCarteira = _c.Query<(long Id, string Ticker)>("SELECT id AS Id, ticker AS Ticker FROM ativo")
                .Where(a => noCatalogo.Contains(a.Ticker)).ToList();
            if (emCarteira.Count == 1)
            {
                ticker = emCarteira[0].Ticker;
                return emCarteira[0].Id;
            }
        }
        return null;
    }

    /// <summary>Tickers que casam com o trecho depois do «S/», quando a descrição não traz ticker — pra sugerir.</summary>
    public IReadOnlyList<string> Candidatos(string descricao)
    {
        var t = descricao.ToUpperInvariant();
        // Suggestions are only offered when the text carries no ticker.
        if (Ticker.IsMatch(t) || DepoisDoS.Match(t) is not { Success: true } d)
            return [];
        var nome = d.Groups[1].Value.Trim();
        if (nome.Length < 3) return [];
        var raiz = nome.Split(' ')[0];
        return _c.Query<string>(@"
SELECT a.ticker FROM ativo a
 WHERE upper(coalesce(a.nome, (SELECT k.nome FROM catalogo_ativo k WHERE k.ticker = a.ticker LIMIT 1), ''))
       LIKE '%' || @nome || '%'
    OR (length(@raiz) = 4 AND a.ticker LIKE @raiz || '%')
 ORDER BY a.ticker", new { nome, raiz }).Distinct().ToList();
    }

    public IReadOnlyList<ProventoAchado> Achar()
    {
        var achados = new List<ProventoAchado>();
        var linhas = _c.Query<(string Id, string Json)>(
            "SELECT id_externo AS Id, json AS Json FROM of_bruto WHERE recurso = 'transacoes'");
        foreach (var (idExterno, json) in linhas)
        {
            JsonElement e;
            // The element is cloned because the document is disposed at the end of this statement;
            // unparseable rows are skipped.
            try { using var doc = JsonDocument.Parse(json); e = doc.RootElement.Clone(); }
            catch (JsonException) { continue; }
            var descricao = e.TryGetProperty("description", out var dp) && dp.ValueKind == JsonValueKind.String ? dp.GetString()! : "";
            var tipo = TipoPeloTexto(descricao);
            if (tipo is null) continue;
            if (!e.TryGetProperty("amount", out var vp) || vp.ValueKind != JsonValueKind.Number) continue;
            var valor = vp.GetDecimal();
            // Zero and negative amounts are debits or noise, not income.
            if (valor <= 0) continue;
            if (!e.TryGetProperty("date", out var dt) || dt.ValueKind != JsonValueKind.String
                || (dt.GetString() is { Length: >= 10 } ds ? ds[..10] : null) is not { } data) continue;
            var ativoId = AtivoPeloTexto(descricao, out var ticker);
            // Já registrado pro mesmo ativo, data e valor.
            if (ativoId is { } oAtivo && JaRegistrado(oAtivo, data, valor)) continue;
            // O lançamento que veio da mesma transação, se houver.
            var emLancamento = _c.ExecuteScalar<long?>(
                "SELECT id FROM lancamento WHERE id_externo = @e AND " + Data.Domain.DataCalendario.SqlLente("data"),
                new { e = "of:" + idExterno });
            achados.Add(new ProventoAchado(idExterno, data, valor, descricao.Trim(), tipo, ticker, ativoId, emLancamento));
        }
        // Lançamentos da categoria do JCP que não vieram do OF e ainda não têm provento.
        var daConta = _c.Query<(long Id, string Data, string Valor, string Descricao)>(@"
            SELECT l.id, l.data, CAST(l.valor AS TEXT), l.descricao FROM lancamento l
              JOIN categoria c ON c.id = l.categoria_id
             WHERE c.codigo = @jcp AND (l.id_externo IS NULL OR l.id_externo NOT LIKE 'of:%')
               AND NOT EXISTS (SELECT 1 FROM provento p WHERE p.lancamento_id = l.id)",
            new { jcp = CodigoJcp });
        foreach (var (lid, data, v, descricao) in daConta)
        {
            if (!decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var valor)) continue;
            if (valor <= 0 || data is not { Length: >= 10 }) continue;
            var texto = (descricao ?? "").Trim();
            var ativoId = AtivoPeloTexto(texto, out var ticker);
            if (ativoId is { } oAtivo && JaRegistrado(oAtivo, data[..10], valor)) continue;
            // The prefix keeps these ids apart from the Open Finance external ids.
            achados.Add(new ProventoAchado("lancamento:" + lid.ToString(CultureInfo.InvariantCulture),
                data[..10], valor, texto, "jcp", ticker, ativoId, lid));
        }
        // Both sources are merged and sorted by the ten-character date text.
        return achados.OrderBy(a => a.Data).ToList();
    }

    private bool JaRegistrado(long ativoId, string data, decimal valor)
    {
        var rows = _c.Query<(string Bruto, string Irrf)>(
            "SELECT valor_bruto AS Bruto, irrf_informado AS Irrf FROM provento WHERE ativo_id = @ativoId AND data = @data",
            new { ativoId, data });
        // The bank credit may be net of withheld tax, so a payout counts as recorded when either
        // the gross or the gross minus IRRF is within a cent of it; e.g. gross 100 and IRRF 15
        // match a credit of 85.
        return rows.Any(p => decimal.TryParse(p.Bruto, NumberStyles.Number, CultureInfo.InvariantCulture, out var bruto)
            && decimal.TryParse(p.Irrf, NumberStyles.Number, CultureInfo.InvariantCulture, out var irrf)
            && (Math.Abs(bruto - valor) < 0.01m || Math.Abs(bruto - irrf - valor) < 0.01m));
    }

    /// <summary>
    /// O ativo do provento pelo ticker; cria-o a partir do catálogo quando ainda não existe.
    /// Devolve também o CNPJ do catálogo.
    /// </summary>
    /// <returns>ativo e se nasceu aqui.</returns>
    public (long AtivoId, bool Criado) AtivoDoTicker(string ticker, out string? cnpj)
    {
        var t = Ativo.TickerDoLotePadrao(ticker.Trim().ToUpperInvariant());
        // The CNPJ is read before the existing-asset check so it is returned in both cases;
        // open-ended validity wins, then the latest start.
        cnpj = _c.ExecuteScalar<string?>(
            "SELECT cnpj FROM catalogo_ativo WHERE ticker=@t ORDER BY vigencia_fim IS NOT NULL, vigencia_inicio DESC LIMIT 1",
            new { t });
        var repo = new AtivoRepository(_c);
        if (repo.PorTicker(t) is { } exist) return (exist.Id, false);
        var k = _c.QueryFirstOrDefault<(string Classe, string Nome)?>(
            "SELECT classe, nome FROM catalogo_ativo WHERE ticker=@t ORDER BY vigencia_fim IS NOT NULL, vigencia_inicio DESC LIMIT 1",
            new { t });
        // Com a classe e o nome do catálogo, quando houver.
        return (repo.Inserir(k is { } c ? Ativo.Novo(t, c.Classe, "BRL", c.Nome) : Ativo.Novo(t, "acao", "BRL")).Id, true);
    }

    public long Registrar(ProventoAchado a, string tipo, long ativoId, decimal irrfInformado)
    {
        // Only the three types produced by TipoPeloTexto are accepted.
        if (tipo is not ("dividendo" or "jcp" or "rendimento")) throw new ArgumentException($"Tipo de provento desconhecido: «{tipo}».");
        if (irrfInformado < 0) throw new ArgumentException("O IR retido não pode ser negativo.");
        // The amount found is the net credit, so gross is rebuilt by adding the IRRF back: a
        // credit of 85 with 15 withheld is stored as gross 100.
        var provento = new ProventoRepository(_c).Inserir(Provento.Novo(ativoId, tipo, a.Data, a.Valor + irrfInformado, irrfInformado));
        // Linking the entry is what keeps it out of the second query in Achar on later runs.
        if (a.LancamentoId is { } lid)
            _c.Execute("UPDATE provento SET lancamento_id = @l WHERE id = @id", new { l = lid, id = provento.Id });
        return provento.Id;
    }
}

/// <summary>Uma linha do lançamento com a sua categoria.</summary>
public sealed record LinhaQueExplica(long Id, string Data, decimal Valor, string Descricao, string Categoria);

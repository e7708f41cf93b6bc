using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

// A cópia espelhada: mesma interface do cliente verdadeiro, e antes de devolver o que chegou, joga uma cópia no banco.
public sealed class ClienteQueGuardaTudo(
    IClienteDeOpenFinance real,
    SqliteConnection conn) : IClienteDeOpenFinance
{
    // Falso: entrega a resposta e não grava.
    public Func<bool> PodeGravar { get; set; } = () => true;

    /// <summary>
    /// Wraps a call already in flight; the network answer goes back unchanged whether or not the
    /// copy was saved.
    /// </summary>
    private async Task<RespostaOf> Guardar(string recurso, string? item, Task<RespostaOf> chamada)
    {
        var r = await chamada;
        // Failed or empty answers are never copied, so a bad call cannot overwrite an earlier good
        // copy.
        if (r.Ok && r.Json is { Length: > 0 } json)
        {
            // Guardar é opcional: se a escrita falhar por qualquer motivo (disco cheio, banco em uso por outro
            // processo no momento), a resposta de rede que deu certo é devolvida do mesmo jeito. A cópia é
            // prateleira, não condição do programa.
            try { Guardar(recurso, item, json); }
            catch { }
        }
        return r;
    }

    // Aceita três formatos: lista pura, envelope com "results" e objeto único. Cada elemento entra com o id dele;
    // sem id em texto, a chave sai do hash do próprio elemento.
    private void Guardar(string recurso, string? item, string json)
    {
        // Checked on every write, so switching recording off takes effect on the next answer
        // without rebuilding the client.
        if (!PodeGravar()) return;
        using var doc = JsonDocument.Parse(json);
        var raiz = doc.RootElement;
        IEnumerable<JsonElement> elementos = raiz.ValueKind == JsonValueKind.Array
            ? raiz.EnumerateArray()
            : raiz.TryGetProperty("results", out var res) && res.ValueKind == JsonValueKind.Array
                ? res.EnumerateArray()
                : [raiz];
        // Round-trip "O" format in UTC gives timestamps that sort correctly as text.
        var agora = DateTimeOffset.UtcNow.ToString("O");
        // One transaction per answer: a page of elements lands whole or not at all.
        using var tx = conn.BeginTransaction();
        foreach (var el in elementos)
        {
            var bruto = el.GetRawText();
            // A numeric or missing id falls back to a content hash, 24 hex chars of SHA-256;
            // identical elements then share a row, and any change in content creates a new row.
            var id = el.ValueKind == JsonValueKind.Object && el.TryGetProperty("id", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()!
                : "sem-id:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(bruto)))[..24];
            // Upsert keyed by resource and external id: fetching the same record again refreshes
            // json, item and time instead of duplicating it, and the latest item wins.
            conn.Execute(
                "INSERT INTO of_bruto(recurso, id_externo, item, json, recebido_em) " +
                "VALUES(@recurso, @id, @item, @bruto, @agora) " +
                "ON CONFLICT(recurso, id_externo) DO UPDATE SET json = excluded.json, item = excluded.item, recebido_em = excluded.recebido_em",
                new { recurso, id, item, bruto, agora }, tx);
        }
        tx.Commit();
    }

    public Task<RespostaOf> ContasAsync(string jwt, string installId, string itemId, CancellationToken ct = default)
        => Guardar("contas", itemId, real.ContasAsync(jwt, installId, itemId, ct));

    /// <summary>
    /// Both transaction queries write under the same "transacoes" key, so a record seen by either
    /// one ends up in a single row.
    /// </summary>
    public Task<RespostaOf> TransacoesAsync(string jwt, string installId, string itemId, string contaId, string deIso, string ateIso, int page, CancellationToken ct = default)
        => Guardar("transacoes", itemId, real.TransacoesAsync(jwt, installId, itemId, contaId, deIso, ateIso, page, ct));

    public Task<RespostaOf> TransacoesCriadasDesdeAsync(string jwt, string installId, string itemId, string contaId, string desdeInstante, CancellationToken ct = default)
        => Guardar("transacoes", itemId, real.TransacoesCriadasDesdeAsync(jwt, installId, itemId, contaId, desdeInstante, ct));

    public Task<RespostaOf> FaturasAsync(string jwt, string installId, string itemId, string contaId, CancellationToken ct = default)
        => Guardar("faturas", itemId, real.FaturasAsync(jwt, installId, itemId, contaId, ct));

    public Task<RespostaOf> InvestimentosAsync(string jwt, string installId, string itemId, CancellationToken ct = default)
        => Guardar("investimentos", itemId, real.InvestimentosAsync(jwt, installId, itemId, ct));

    public Task<RespostaOf> MovimentosDoInvestimentoAsync(string jwt, string installId, string itemId, string investimentoId, int page, CancellationToken ct = default)
        => Guardar("movimentos-de-investimento", itemId, real.MovimentosDoInvestimentoAsync(jwt, installId, itemId, investimentoId, page, ct));

    public Task<RespostaOf> EmprestimosAsync(string jwt, string installId, string itemId, CancellationToken ct = default)
        => Guardar("emprestimos", itemId, real.EmprestimosAsync(jwt, installId, itemId, ct));

    public Task<RespostaOf> IdentidadeAsync(string jwt, string installId, string itemId, CancellationToken ct = default)
        => Guardar("identidade", itemId, real.IdentidadeAsync(jwt, installId, itemId, ct));

    // Limite é contador do mês, não dado da conta: passa reto, sem cópia.
    public Task<LimiteOf> LimiteAsync(string jwt, string installId, CancellationToken ct = default)
        => real.LimiteAsync(jwt, installId, ct);

    // Conectar e autorizar não leem cópia nenhuma: passam reto.
    public Task<RespostaOf> ConectarAsync(string jwt, string installId, string consentimentoVersao, string consentimentoHash, CancellationToken ct = default)
        => real.ConectarAsync(jwt, installId, consentimentoVersao, consentimentoHash, ct);

    public Task<RespostaOf> ConectarNaInstituicaoAsync(string jwt, string installId, string consentimentoVersao, string consentimentoHash, long? conectorId, CancellationToken ct = default)
        => real.ConectarNaInstituicaoAsync(jwt, installId, consentimentoVersao, consentimentoHash, conectorId, ct);

    /// <summary>
    /// Passes straight through: no copy is kept.
    /// </summary>
    public Task<RespostaOf> AceitarConsentimentoAsync(string jwt, string installId, string consentimentoVersao, string consentimentoHash, CancellationToken ct = default)
        => real.AceitarConsentimentoAsync(jwt, installId, consentimentoVersao, consentimentoHash, ct);

    public Task<ItensOf> ItensAsync(string jwt, string installId, CancellationToken ct = default)
        => real.ItensAsync(jwt, installId, ct);

    public Task<ImagemBaixada> BaixarImagemAsync(string url, CancellationToken ct = default)
        => real.BaixarImagemAsync(url, ct);

    public Task<RespostaOf> ReautorizarAsync(string jwt, string installId, string consentimentoVersao, string consentimentoHash, string itemId, CancellationToken ct = default)
        => real.ReautorizarAsync(jwt, installId, consentimentoVersao, consentimentoHash, itemId, ct);

    public Task<ItensOf> ItensLevesAsync(string jwt, string installId, CancellationToken ct = default)
        => real.ItensLevesAsync(jwt, installId, ct);

    // Desconectar e atualizar não gravam (nada a copiar).
    public Task<RespostaOf> DesconectarAsync(string jwt, string installId, string itemId, CancellationToken ct = default)
        => real.DesconectarAsync(jwt, installId, itemId, ct);

    public Task<RespostaOf> AtualizarAsync(string jwt, string installId, string itemId, CancellationToken ct = default)
        => real.AtualizarAsync(jwt, installId, itemId, ct);
}

using System.Globalization;
using BRABELIX.Import.Ofx;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// A chave que a instituição dá a cada movimentação (o <c>providerId</c>), ligada ao id_externo com
/// que ela entrou no BRABELIX (tabela <c>of_id_instituicao</c>). Na leitura de uma conta: a
/// movimentação que volta com outro id do provedor e a mesma chave entra pelo id_externo de antes
/// (não duplica); a que mudou de data ou de valor fica em <see cref="Mudancas"/>; a mesma chave em
/// movimentações diferentes fica em <see cref="Repetidas"/> (as duas entram).
/// </summary>
public sealed class ChaveDaInstituicao
{
    /// <summary>A instituição mudou a data ou o valor de uma movimentação já gravada.</summary>
    public sealed record Mudanca(string IdExterno, string? Descricao, string DataGravada, decimal ValorGravado,
        string DataNova, decimal ValorNovo);

    private readonly SqliteConnection _conn;
    private readonly string _conector;
    private readonly bool _apurar;
    private readonly Dictionary<string, OfxTransacao> _nestaLeitura = new(StringComparer.Ordinal);

    /// <param name="apurar">Grava as chaves novas; desligado (licença sem escrita), só lê.</param>
    public ChaveDaInstituicao(SqliteConnection conn, string? conector, bool apurar)
    {
        _conn = conn;
        _conector = conector ?? "";
        _apurar = apurar;
    }

    public List<Mudanca> Mudancas { get; } = new();
    public List<OfxTransacao> Repetidas { get; } = new();

    /// <summary>
    /// A movimentação com o id_externo que a chave dela já tem; sem chave, ou com chave nova, ela mesma
    /// (e a chave nova fica gravada).
    /// </summary>
    public OfxTransacao Apurar(OfxTransacao t, string? chave)
    {
        if (string.IsNullOrWhiteSpace(chave)) return t;
        var k = _conector + "|" + chave.Trim();
        if (_nestaLeitura.TryGetValue(k, out var antes))
        {
            if (antes.FitId == t.FitId) return t;
            // The same key on another movement of this reading: the same one again keeps the first
            // id; a different one is a repeated reference and enters on its own id.
            if (antes.DataIso == t.DataIso && antes.Valor == t.Valor) return t with { FitId = antes.FitId };
            Repetidas.Add(t);
            return t;
        }
        var guardado = _conn.ExecuteScalar<string?>(
            "SELECT id_externo FROM of_id_instituicao WHERE chave=@k", new { k });
        if (guardado is not null && guardado != t.FitId)
        {
            var gravada = _conn.QueryFirstOrDefault<(string Data, string Valor, string? Descricao)?>(
                "SELECT data, valor, descricao FROM lancamento WHERE id_externo=@guardado ORDER BY id LIMIT 1",
                new { guardado });
            if (gravada is { } g && decimal.TryParse(g.Valor, NumberStyles.Number, CultureInfo.InvariantCulture, out var valor)
                && (g.Data != t.DataIso || valor != t.Valor))
                Mudancas.Add(new Mudanca(guardado, g.Descricao ?? t.Memo, g.Data, valor, t.DataIso, t.Valor));
            t = t with { FitId = guardado };
        }
        else if (guardado is null && _apurar)
            _conn.Execute("INSERT OR IGNORE INTO of_id_instituicao(chave, id_externo, criado_em) VALUES(@k, @id, @agora)",
                new { k, id = t.FitId, agora = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) });
        _nestaLeitura[k] = t;
        return t;
    }
}

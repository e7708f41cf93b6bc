using Microsoft.Data.Sqlite;
using Dapper;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Repositories;

/// Moeda canônica: toda moeda digitada ou importada entra como CHAVE ISO, normalizada
/// aqui antes de ser resolvida contra o catálogo. Moeda desconhecida é recusada com a
/// ação do usuário, NUNCA criada.
public static class MoedaCanonica
{
    /// Chave ISO normalizada: Trim + UpperInvariant. Vazio/null vira "" e
    /// a resolução recusa — não há default silencioso.
    public static string Normalizar(string? moeda) => (moeda ?? "").Trim().ToUpperInvariant();

    /// Id da moeda no canônico. Desconhecida → recusa (ArgumentException com a
    /// ação do usuário), nunca INSERT no canônico.
    public static long Resolver(Microsoft.Data.Sqlite.SqliteConnection conn, string moeda)
    {
        // Normalizing first makes " brl " and "BRL" resolve to the same catalogue row.
        var iso = Normalizar(moeda);
        // Reading as long? turns a missing row into null instead of 0, so a missing currency can't
        // pass as id 0.
        var id = conn.ExecuteScalar<long?>("SELECT id FROM moeda WHERE iso = @iso", new { iso });
        // The message shows the text as the user typed it, not the normalized key.
        return id ?? throw new ArgumentException(
            "A moeda «" + moeda + "» não está no catálogo. Escolha uma do combo (chave ISO 4217 — BRL, USD, EUR...) — " +
            "moeda digitada livre erra câmbio, e «Real», «R$» e «brl» virariam moedas diferentes para o mesmo dinheiro.", nameof(moeda));
    }
}

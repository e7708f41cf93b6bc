using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;
using System;

namespace BRABELIX.Data.Repositories;

/// <summary>Base dos repositórios: garante o mapeamento Dapper, a conexão e o cronômetro.</summary>
public abstract class RepositorioBase
{
    protected readonly SqliteConnection Conn;
    protected readonly TimedExecutor Timing;

    protected RepositorioBase(SqliteConnection conn, TimedExecutor timing)
    {
        // Runs in every repository constructor, so it must be harmless to repeat.
        DataMapping.Ensure();               // idempotente — registra os type handlers antes da 1ª consulta
        Conn = conn;
        // A null timer is replaced, so Timing.Run never dereferences null.
        Timing = timing ?? new TimedExecutor(null);
    }

    /// <summary>Violação de chave estrangeira (SQLite result code 19, mensagem FOREIGN KEY).
    /// Os repositórios a traduzem em <c>FkRestrictException</c> para a UI mostrar a mensagem amigável do Ticker-sem-preço.</summary>
    protected static bool IsFkViolation(SqliteException ex) =>
        ex.SqliteErrorCode == 19 && ex.Message.Contains("FOREIGN KEY", StringComparison.OrdinalIgnoreCase);

    /// <summary>Violação de UNIQUE/PRIMARY KEY — um cadastro por chave natural (D4/D11, boundary #4
    /// da auditoria): <c>provento(ativo, data_ex, tipo)</c> e <c>operacao(ativo, data, "valor_total")</c>.</summary>
    protected static bool IsUniqueViolation(SqliteException ex) =>
        ex.SqliteErrorCode == 19 && ex.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// UTC to the second with no zone suffix: 19 characters, and readers must assume UTC.
    /// </summary>
    protected static string Agora() => DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
}

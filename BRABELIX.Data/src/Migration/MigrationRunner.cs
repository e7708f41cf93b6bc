using System.Data;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Provider;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration;

/// <summary>
/// Aplica as migrations que faltam, em ordem, no banco JÁ ABERTO.
///
/// Segurança do update:
/// <list type="bullet">
/// <item><b>Idempotente</b>: pula toda versão já registrada em <c>__schema_migrations</c>.</item>
/// <item><b>Downgrade bloqueado</b>: banco mais novo que o binário &rarr; recusa abrir.</item>
/// <item><b>Atômico</b>: cada migration + o registro dela entram juntos; falhou &rarr; rollback
/// daquela migration, e a exceção sobe.</item>
/// </list>
/// </summary>
public sealed class MigrationRunner
{
    private const string ControlTable = "__schema_migrations";

    private readonly TimedExecutor _timing;

    public MigrationRunner(TimedExecutor? timing = null) => _timing = timing ?? new TimedExecutor();

    /// <summary>Versão de esquema deste banco (0 = nunca migrado: zero tabelas e zero registro).</summary>
    public int CurrentVersion(SqliteConnection conn)
    {
        // This creates the control table when it is missing, so even a version read writes to a
        // fresh database.
        EnsureControlTable(conn);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(MAX(version), 0) FROM __schema_migrations;";
        // COALESCE turns the empty table's NULL into 0.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <returns>Quantas migrations foram aplicadas nesta abertura (0 = banco já no dia).</returns>
    public int Migrate(SqliteConnection conn, IReadOnlyList<IMigration> migrations) => _timing.Run("Migrate", () =>
    {
        // Escrita em lote: a cerca de escrita fica suspensa enquanto as migrations são aplicadas.
        using var cerca = CercaDeEscrita.Suspender(conn);

        // The flag is taken here, before CurrentVersion. By the time CurrentVersion runs, the
        // table exists and the flag would read false.
        var recemControle = EnsureControlTable(conn);
        // Sorted here, so the caller's order does not matter.
        var ordenadas = migrations.OrderBy(m => m.Version).ToArray();
        // An empty list gives 0, so any database with a recorded version is then refused as newer.
        var maxConhecida = ordenadas.Length == 0 ? 0 : ordenadas[^1].Version;
        var atual = CurrentVersion(conn);

        // Example: database at 5, binary knowing up to 4 → blocked before anything is written.
        if (atual > maxConhecida)
        {
            throw new DowngradeBlockedException(atual, maxConhecida);
        }

        // Banco de core ANTIGO (criado antes do runner adotar a tabela de controle): já tem as tabelas de
        // domínio mas NENHUM registro de migração. A rotina abaixo trata isso como "nunca migrado" e tentaria
        // criar as tabelas do zero — quebraria com "table X already exists". Detectado PELA FORMA, não por
        // flag: tabela de controle recém-criada + tabelas de domínio = antigo.
        if (recemControle && TemTabelasDeDominio(conn))
        {
            throw new EsquemaSemControleException();
        }

        // The check is per version, not "above atual". With applied {1,2,4} and migrations 1..5,
        // both 3 and 5 run.
        var aplicadas = AppliedVersions(conn);
        var feitas = 0;

        foreach (var m in ordenadas)
        {
            if (aplicadas.Contains(m.Version))
            {
                continue;
            }

            // Each migration commits on its own. A failure leaves the earlier ones applied and
            // skips the count and the log.
            AplicarUma(conn, m);
            feitas++;
            SanitizedLog.Evento("migracao-aplicada", $"v{m.Version}");
        }

        return feitas;
    });

    /// <summary>
    /// A migration é aplicada NA MESMA TRANSAÇÃO do <c>INSERT</c> do registro: ou tudo entra, ou tudo volta.
    /// Numa falha, a exceção SOBE.
    /// </summary>
    /// <remarks>
    /// O <c>PRAGMA foreign_keys</c> é setado FORA da transação, de propósito: no SQLite ele não tem efeito
    /// dentro de uma transação ativa.
    /// </remarks>
    private static void AplicarUma(SqliteConnection conn, IMigration m)
    {
        // Lê o estado do pragma e só o religa ao fim se ele estava ligado.
        var precisaFk = m.PrecisaFkDesligada;
        var fkEstavaLigado = false;
        if (precisaFk)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA foreign_keys;";
                fkEstavaLigado = Convert.ToInt32(cmd.ExecuteScalar()) != 0;
            }

            using var off = conn.CreateCommand();
            off.CommandText = "PRAGMA foreign_keys=OFF;";
            off.ExecuteNonQuery();
        }

        try
        {
            using var tx = conn.BeginTransaction();
            try
            {
                m.Up(conn);
                // Recorded in the same transaction, so a failed Up leaves no row and the version
                // is tried again on the next open.
                Record(conn, tx, m);
                tx.Commit();
            }
            catch
            {
                // Rollback first, then the bare throw keeps the original exception and stack.
                tx.Rollback();
                throw;
            }
        }
        finally
        {
            // Devolve o pragma ao estado em que foi encontrado.
            if (precisaFk && fkEstavaLigado)
            {
                // This sits in finally, so a failed migration does not leave foreign keys off for
                // the rest of the connection.
                using var on = conn.CreateCommand();
                on.CommandText = "PRAGMA foreign_keys=ON;";
                on.ExecuteNonQuery();
            }
        }
    }

    /// <summary>Existe ALGUMA tabela de domínio além da de controle? (Distingue "instalação nova" de "core de antes".)</summary>
    private static bool TemTabelasDeDominio(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The sqlite_ prefix skips internal tables such as sqlite_sequence, which AUTOINCREMENT
        // creates.
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name <> '__schema_migrations' AND name NOT LIKE 'sqlite_%';";
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Banco de core ANTIGO: tem tabelas de domínio mas não tem a tabela de controle. Não cria nada.
    /// </summary>
    public bool EsquemaSemControle(SqliteConnection conn) => !ExisteControlTable(conn) && TemTabelasDeDominio(conn);

    private static bool ExisteControlTable(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='__schema_migrations';";
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <returns>true se ACABOU DE CRIAR a tabela de controle (ela não existia).</returns>
    private static bool EnsureControlTable(SqliteConnection conn)
    {
        // Checked before CREATE TABLE IF NOT EXISTS, because that statement reports nothing on
        // whether it created the table.
        var jaExistia = ExisteControlTable(conn);

        using var cmd = conn.CreateCommand();
        // version is the PRIMARY KEY, so a second record for one version fails and rolls that
        // migration back.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS __schema_migrations (version INTEGER PRIMARY KEY, name TEXT NOT NULL, applied_utc TEXT NOT NULL);
            """;
        cmd.ExecuteNonQuery();
        return !jaExistia;
    }

    private static HashSet<int> AppliedVersions(SqliteConnection conn)
    {
        var set = new HashSet<int>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT version FROM __schema_migrations;";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            set.Add(rd.GetInt32(0));
        }
        return set;
    }

    private static void Record(SqliteConnection conn, SqliteTransaction tx, IMigration m)
    {
        using var cmd = conn.CreateCommand();
        // Must join the open transaction so the record commits or rolls back together with Up.
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO __schema_migrations(version, name, applied_utc) VALUES($v, $n, $u);";
        cmd.Parameters.AddWithValue("$v", m.Version);
        cmd.Parameters.AddWithValue("$n", m.Name);
        // The "O" format stores UTC as ISO 8601 text with a +00:00 offset.
        cmd.Parameters.AddWithValue("$u", DateTimeOffset.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }
}

/*
 * Reads and overwrites the single row with id 1 of contador_backup, which holds the closing count
 * since the last backup and that backup's time.
 */
using Dapper;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Repositories;

/// <summary>Tabela `contador_backup` (ARQ §13.7): gatilho "backup lembrado a cada 10 fechamentos sem backup".</summary>
public sealed class ContadorBackupRepository(Microsoft.Data.Sqlite.SqliteConnection conn, Infra.TimedExecutor? timing = null) : RepositorioBase(conn, timing)
{
    private const string Cols = "id AS Id, fechamentos_desde_ultimo AS FechamentosDesdeUltimo, ultimo_backup_em AS UltimoBackupEm";

    /// <summary>
    /// QuerySingle throws unless exactly one row matches, so row 1 must already exist.
    /// </summary>
    public ContadorBackup Obter() => Timing.Run("ContadorBackup.Obter", () => Conn.QuerySingle<ContadorBackup>($"SELECT {Cols} FROM contador_backup WHERE id=1"));

    /// <summary>
    /// Overwrites both fields together; passing null clears the stored backup time.
    /// </summary>
    public void Atualizar(int fechamentos, string? ultimoBackupEm) => Timing.Run("ContadorBackup.Atualizar", () =>
        Conn.Execute("UPDATE contador_backup SET fechamentos_desde_ultimo=@fechamentos, ultimo_backup_em=@ultimoBackupEm WHERE id=1",
            new { fechamentos, ultimoBackupEm }));
}

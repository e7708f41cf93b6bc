namespace BRABELIX.Data.Domain;

/// <summary>Contador/gatilho do backup automático fora da borda da pasta — PLANO-F-CORE.md §4.1/§11.2.</summary>
public sealed record ContadorBackup(long Id, int FechamentosDesdeUltimo, string? UltimoBackupEm);

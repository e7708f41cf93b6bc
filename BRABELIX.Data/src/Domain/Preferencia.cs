namespace BRABELIX.Data.Domain;

/// <summary>AppSettings chave-valor — PLANO-F-CORE.md §4.1, FR-PERS-17. Tudo além do cadastro vira chave aqui.</summary>
public sealed record Preferencia(string Chave, string Valor, string AtualizadoEm);

namespace BRABELIX.App.Services;

/// <summary>O aviso de encerramento de período de uma conta de investimento, lido do texto
/// bruto do extrato.</summary>
public sealed record AvisoDaBolsa(string Mes, long ContaId, string Conta, int Linhas, string Texto);

namespace BRABELIX.Data.Services;

/// <summary>
/// O que da pra cobrir da receita do banco ja no caixa, antes do plano:
/// vencidos mais o que vence ate <paramref name="Ate"/>, descontadas as faturas
/// de cartao que ja foram lancadas (1o relato fazendo o compromisso avançar) —
/// senao a projecao contaria a mesma fatura duas vezes.
/// </summary>
public sealed record ProjetadoEmConta(decimal Valor, string Ate, int Vencidos);

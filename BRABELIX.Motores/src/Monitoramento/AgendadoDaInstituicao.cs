namespace BRABELIX.Motores.Monitoramento;

/// <summary>
/// Um pagamento ou recebimento que a instituição agendou: o id dela (prefixo «of:»), a data ISO,
/// o valor com a direção (negativo sai, positivo entra) e a descrição.
/// </summary>
public sealed record AgendadoDaInstituicao(string IdExterno, string Data, decimal Valor, string Descricao);

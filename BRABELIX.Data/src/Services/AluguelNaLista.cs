/*
 * Immutable positional record with value equality; ContaId and Conta are nullable, while Inicio
 * and Fim are plain strings.
 */
namespace BRABELIX.Data.Services;

public sealed record AluguelNaLista(long Id, string Ticker, long? ContaId, string? Conta,
    string Lado, decimal Quantidade, string Inicio, string Fim, decimal Taxa,
    decimal Bruta, decimal IrFonte, decimal Liquido, decimal Custos, int Operacoes);

/*
 * Declares two immutable positional records with value equality, holding chart data.
 */
namespace BRABELIX.App.Services;

public sealed record AtivoNoGrafico(string Ativo, decimal? Mercado, decimal? Resultado);

public sealed record FatiaDaCarteira(string Rotulo, decimal Valor, string Cor, decimal Percentual);

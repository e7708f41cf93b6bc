namespace BRABELIX.Import.Avenue;

/// <summary>
/// Posição refeita pelo custo médio até uma data: quantidade, custo em dólar e em reais, o número de compras (pelo recibo e pela PTAX) e o número de
/// vendas aplicadas.
/// </summary>
public sealed record CustoRefeito(decimal Quantidade, decimal Usd, decimal Brl, int Compras, int PeloRecibo, int PelaPtax, int Vendas);

namespace BRABELIX.App.ViewModels;

// Uma linha da tabela que replica os pontos do gráfico: o mês e um valor já formatado por coluna
public sealed record LinhaDaEvolucaoVM(string Mes, IReadOnlyList<string> Celulas);

namespace BRABELIX.Data.Services;

/// <summary>Como o histórico de cada mês vira o valor proposto do orçamento (<see cref="OrcamentoPeloHistorico.Propor"/>).</summary>
public enum CalculoDoOrcamento { Media, Mediana, Maior }

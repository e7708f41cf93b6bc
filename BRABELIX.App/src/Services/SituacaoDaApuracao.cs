namespace BRABELIX.App.Services;

/// <summary>O que a apuração de um mês diz: nada, neutra, imposto a recolher, prejuízo a compensar ou isento.</summary>
public enum SituacaoDaApuracao { Nenhuma, Neutra, Recolher, Compensar, Isento }

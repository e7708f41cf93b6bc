namespace BRABELIX.Data.Domain;

/// <summary>A soma mensal de pessoa jurídica: a parte regular e a parte de estoque.</summary>
public sealed record SomaMensalPj(decimal Regular, decimal Estoque);

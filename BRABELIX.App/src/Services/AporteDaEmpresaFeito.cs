namespace BRABELIX.App.Services;

/// <summary>Um aporte da empresa que já virou evento: o evento, o plano, a data e o valor.</summary>
public sealed record AporteDaEmpresaFeito(long EventoId, long PlanoId, string Plano, string Data, decimal Valor);

using System.Collections.Generic;

namespace BRABELIX.Data.Services;

/// <summary>
/// Uma parcela da ponte do mês: <c>Motivo</c> explica a parcela, <c>Valor</c> é o valor que ela soma
/// ao realizado e <c>Categorias</c> são as categorias que a compõem.
/// </summary>
public sealed record ParcelaDaPonte(string Motivo, decimal Valor, IReadOnlyList<string> Categorias);

using System.Collections.Generic;
using System.Linq;

namespace BRABELIX.Data.Services;

/// <summary>
/// A ponte do mês — o realizado do mês em <b>dois números</b>: o <see cref="Consumo"/>
/// e o <see cref="Realizado"/> (= o consumo + a soma das <see cref="Parcelas"/>).
/// </summary>
public sealed record PonteDoMes(decimal Consumo, IReadOnlyList<ParcelaDaPonte> Parcelas)
{
    /// <summary>
    /// With no parcels the sum is zero, so Realizado equals Consumo; 1200 plus parcels 300 and 150
    /// gives 1650.
    /// </summary>
    public decimal Realizado => Consumo + Parcelas.Sum(p => p.Valor);
    /// <summary>True quando a ponte tem ao menos uma parcela.</summary>
    public bool TemParcela => Parcelas.Count > 0;
}

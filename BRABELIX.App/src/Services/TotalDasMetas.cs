using System.Data.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.Services;

/// <summary>Linha do total das metas ativas no widget de Carteira.</summary>
public sealed record TotalDasMetas(int Quantas, decimal Guardado, decimal Alvo)
{
    /// <summary>Fração guardada do total das metas ativas. <c>null</c> sem alvo positivo.</summary>
    public decimal? Fracao => Alvo <= 0 ? null : Guardado / Alvo;
}

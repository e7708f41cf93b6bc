namespace BRABELIX.Data.Services;

/// <summary>
/// Parcela do consolidado patrimonial: uma natureza (<c>Ativo</c>, <c>Passivo</c>
/// ou <c>PatrimonioLiquido</c>) com seu valor, a contagem de itens, os itens
/// sem valor e os itens com data impossivel.
/// </summary>
public sealed record ParcelaPatrimonio(
    string Natureza, decimal Valor, int Itens, int SemValor,
    bool EhPassivo = false, int DataImpossivel = 0);

/// <summary>
/// Direcao do patrimonio ao longo do tempo: o Delta entre periodos e se ha
/// dois periodos para comparar. Sem comparacao, <see cref="Comparavel"/> fica
/// falso.
/// </summary>
public sealed record DirecaoDoPatrimonio(decimal Delta, bool Comparavel);

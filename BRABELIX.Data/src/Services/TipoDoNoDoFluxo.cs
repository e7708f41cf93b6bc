namespace BRABELIX.Data.Services;

/// <summary>O que um nó de «Para onde foi» representa: decide a cor e a ordem na barra.</summary>
public enum TipoDoNoDoFluxo
{
    Receita,
    Despesa,
    /// <summary>O mesmo nó de despesa, pelo nome que os gráficos usam.</summary>
    Gasto = Despesa,
    Outros,
    Guardado,
    Resgate,
    DasEmpresas,
    ParaAsEmpresas,
    Movimento,
    DoOrcamentoDaMeta,
    Sobrou,
    DoQueJaTinha,
}

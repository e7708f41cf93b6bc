namespace BRABELIX.Data.Services;

/// <summary>
/// O quanto cada grupo empurrou ou puxou o indicador: efeito = peso do grupo × acumulado do grupo.
/// </summary>
public sealed record PesoDoGrupo(
    string Grupo,
    decimal Gasto,                   // do grupo
    decimal Peso,                    // dele, entre os grupos
    decimal? PesoOficial,            // o oficial, só pra comparar
    decimal AcumuladoDoGrupo)        // do seu próprio histórico
{
    /// <summary>Peso × acumulado.</summary>
    public decimal Contribuicao => Peso * AcumuladoDoGrupo;
}

/// <summary>Um grupo dentro do mês: o quanto subiu e de onde veio essa variação.</summary>
public sealed record VariacaoDoGrupo(
    string Grupo,
    string Competencia,              // YYYY-MM
    decimal Variacao,                // o que o grupo subiu no mês, como fração: 0,0583 é 5,83%
    decimal? PesoOficial,
    string Fonte);                   // de onde a variação veio

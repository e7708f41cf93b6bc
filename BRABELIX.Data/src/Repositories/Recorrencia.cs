namespace BRABELIX.Data.Repositories;

/// <summary>Espelho de tabela <c>recorrencia</c>. Agrupa ocorrências previstas geradas sincronicamente.</summary>
public sealed record Recorrencia(
    long Id,
    string Grupo,
    /// <summary>Ver <c>Cycle</c>.</summary>
    string Repeticao,
    long ContaId,
    long? CategoriaId,
    /// <summary>ISO <c>YYYY-MM-DD</c> — primeiro dia de geração.</summary>
    string Inicio,
    decimal Valor,
    string? Descricao,
    /// <summary>Quantas ocorrências materializar na geração (mantidas sempre em aberto).</summary>
    int? TotalOcorrencias,
    /// <summary>ISO; <c>NULL</c> = ativa.</summary>
    string? CanceladaEm,
    string CriadoEm,
    /// <summary>Intervalo em meses entre ocorrências (ex.: 2 = bimestral). Repetição por quantidade de meses.</summary>
    int IntervaloMeses = 1
)
{
    /// <summary>
    /// A rule counts as active until it has a cancellation date. Ativas and Cancelar in the
    /// repository filter on the same null cancelada_em column, so all three must agree.
    /// </summary>
    public bool Ativa => CanceladaEm is null;

    /// <summary>Cria uma recorrência ainda não persistida (<c>Id = 0</c>, sem <c>CriadoEm</c>).</summary>
    public static Recorrencia Nova(string grupo, string repeticao, long contaId, string inicioIso,
        decimal valor, int? totalOcorrencias, string? descricao = null, long? categoriaId = null,
        int intervaloMeses = 1)
        => new(0, grupo, repeticao, contaId, categoriaId, inicioIso, valor, descricao,
               totalOcorrencias, null, "", intervaloMeses);
}

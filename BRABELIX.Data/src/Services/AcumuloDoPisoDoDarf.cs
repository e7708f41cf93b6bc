namespace BRABELIX.Data.Services;

/// <summary>
/// O piso de R$ 10,00 abaixo do qual o DARF nao e recolhido; valores menores
/// acumulam ate que a soma atinja o piso.
/// </summary>
public static class AcumuloDoPisoDoDarf
{
    public const decimal Piso = 10m;

    /// <summary>
    /// Agrupa as linhas por codigo e pessoa, em ordem de competencia, e acumula as pendentes ate que
    /// a soma atinja o piso. Linhas pagas, ou somadas numa linha paga, ficam de fora do resultado.
    /// </summary>
    public static IReadOnlyList<Situacao> Calcular(IEnumerable<Linha> darfs)
    {
        var resultado = new List<Situacao>();
        foreach (var grupo in darfs.GroupBy(d => (d.Codigo, d.PessoaId)))
        {
            // Ordinal period order decides which slip closes the sum; Id breaks ties.
            var ordenado = grupo.OrderBy(d => d.Competencia, StringComparer.Ordinal).ThenBy(d => d.Id).ToList();
            var pagosAbsorvidos = ordenado.Where(d => d.Pago).Select(d => d.Id).ToHashSet();

            var pendentes = new List<Linha>();
            foreach (var linha in ordenado)
            {
                // Slips absorbed into a paid slip of this group are skipped; absorption into an
                // unpaid slip is ignored and decided again here.
                if (linha.Pago || (linha.SomadoEmGravado is { } avo && pagosAbsorvidos.Contains(avo))) continue;

                var acumulado = pendentes.Sum(p => p.Valor);
                // Pending 4 and 3, then 5, gives 12, so this slip is due with Acumulado 7, which
                // leaves out its own value and is null when nothing carried over.
                if (linha.Valor + acumulado >= Piso)
                {
                    resultado.Add(new Situacao(linha.Id, "a_recolher", acumulado > 0 ? acumulado : null, null));
                    resultado.AddRange(pendentes.Select(p => new Situacao(p.Id, "abaixo_minimo", null, linha.Id)));
                    pendentes.Clear();
                }
                else
                {
                    pendentes.Add(linha);
                }
            }
            // Leftovers still under the floor get no absorbing slip.
            resultado.AddRange(pendentes.Select(p => new Situacao(p.Id, "abaixo_minimo", null, null)));
        }
        return resultado;
    }

    /// <summary>Um DARF apurado, com seu codigo, pessoa, competencia e valor.</summary>
    public sealed record Linha(long Id, string Codigo, long? PessoaId, string Competencia, decimal Valor, bool Pago, long? SomadoEmGravado);

    /// <summary>O status decidido para um DARF e, se abaixo do minimo e ja somado, o DARF que recolhe o acumulado.</summary>
    public sealed record Situacao(long Id, string Status, decimal? Acumulado, long? SomadoEm);
}

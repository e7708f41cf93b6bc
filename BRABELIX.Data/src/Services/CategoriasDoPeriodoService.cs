using Dapper;
using BRABELIX.Data.Domain;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>Um grupo no período: nome, valor e a quantidade de
/// lançamentos que o formaram.</summary>
public sealed record GrupoNoPeriodo(string Grupo, decimal Valor, int Lancamentos);

/// <summary>As categorias no período — o serviço que alimenta o quadro de
/// categorias (docs/09-desenho-do-quadro-de-categorias.md): para onde vai
/// o dinheiro, por grupo, dentro de um período de datas. Sobe cada
/// categoria até a raiz, exclui a troca de bolso, separa despesas de
/// receitas pela natureza, agrupa o excedente e dá a base do percentual —
/// só leitura, sem escrita nem migração.</summary>
public sealed class CategoriasDoPeriodoService(SqliteConnection conn)
{
    /// <summary>Os grupos que a última consulta deixou fora do desenho por
    /// terem total negativo, do mais negativo ao menos, com o valor em
    /// módulo.</summary>
    public IReadOnlyList<GrupoNoPeriodo> ForaDoDesenho { get; private set; } = [];

    /// <summary>Até 7 grupos passam inteiros; acima disso, os 6 primeiros
    /// mais "Outras (N grupos)" com a soma do resto.</summary>
    public static IReadOnlyList<GrupoNoPeriodo> Agrupar(IReadOnlyList<GrupoNoPeriodo> grupos)
    {
        // With 7 or fewer groups, "Outras" would hold at most one group, so the list is returned
        // unchanged. The input is expected largest first, as PorGrupo returns it, so the tail
        // holds the smallest groups. For example, 9 groups give 6 plus "Outras (3 grupos)".
        if (grupos.Count <= FatiasVisiveis + 1)
        {
            return grupos;
        }

        var fora = grupos.Skip(FatiasVisiveis).ToList();
        return grupos.Take(FatiasVisiveis)
            .Append(new GrupoNoPeriodo($"Outras ({fora.Count} grupos)",
                fora.Sum(g => g.Valor), fora.Sum(g => g.Lancamentos)))
            .ToList();
    }

    /// <summary>A base do percentual: o total das fatias.</summary>
    public static decimal Total(IReadOnlyList<GrupoNoPeriodo> fatias) =>
        fatias.Sum(f => f.Valor);

    /// <summary>O quadro do período: cada grupo (a raiz da categoria) com o
    /// total do período e a quantidade de lançamentos, do maior ao menor.
    /// Fica de fora a troca de bolso entre contas. Com `despesas`, as
    /// saídas; sem, as entradas, com as das empresas num grupo próprio.</summary>
    public IReadOnlyList<GrupoNoPeriodo> PorGrupo(string deIso, string ateIso, bool despesas)
    {
        if (!DataCalendario.EhValida(deIso) || !DataCalendario.EhValida(ateIso))
        {
            throw new ArgumentException($"Período inválido: «{deIso}» a «{ateIso}».");
        }

        // Ordinal comparison orders ISO dates correctly as text. Equal dates are allowed and mean
        // a single day.
        if (string.CompareOrdinal(deIso, ateIso) > 0)
        {
            throw new ArgumentException(
                $"O início do período ({deIso}) vem depois do fim ({ateIso}).");
        }

        // A árvore inteira, por id: sobe cada folha até a raiz.
        var arvore = conn.Query<(long Id, long? Pai, string Nome)>(
            "SELECT id AS Id, pai_id AS Pai, nome AS Nome FROM categoria").ToDictionary(x => x.Id);

        string Raiz(long id)
        {
            var atual = id;
            // The cap of 20 levels stops a parent cycle from looping forever. If the cap is hit,
            // the category's own name is used.
            for (var guarda = 0; guarda < 20; guarda++)
            {
                if (!arvore.TryGetValue(atual, out var n))
                {
                    break;
                }

                // A parent id missing from the table makes this node the root.
                if (n.Pai is not { } pai || !arvore.ContainsKey(pai))
                {
                    return n.Nome;
                }

                atual = pai;
            }

            // An id that is not in the tree at all goes to SemCategoria.
            return arvore.TryGetValue(id, out var no) ? no.Nome : SemCategoria;
        }

        var soma = new Dictionary<string, (decimal Total, int Qtd)>(StringComparer.CurrentCulture);
        foreach (var linha in conn.Query<(string Data, decimal Valor, string? Natureza,
            long? CategoriaId, long DasEmpresas)>(
            $"SELECT l.data AS Data, l.valor AS Valor, c.natureza AS Natureza, " +
            $"l.categoria_id AS CategoriaId, " +
            $"CASE WHEN {EntreFamiliaEEmpresa.SqlEntradaDasEmpresas("l", "c")} THEN 1 ELSE 0 END AS DasEmpresas " +
            $"FROM lancamento_por_parte l LEFT JOIN categoria c ON c.id = l.categoria_id " +
            $"WHERE l.data >= @de AND l.data <= @ate AND {EntreFamiliaEEmpresa.SqlNaoEhTrocaDeBolso("l", "c")} AND {DataCalendario.SqlLenteEmReais("l.data", "l.conta_id")}",
            new { de = deIso, ate = ateIso }))
        {
            // Rows that fail validation are skipped and are not counted in Lancamentos.
            if (!DataCalendario.EhValida(linha.Data))
            {
                continue; // Mal datado: fora da lente.
            }

            var v = linha.Valor;
            string grupo;
            decimal valor;
            if (despesas)
            {
                if (linha.Natureza == "despesa")
                {
                    // Natureza comes from the join, so it is non-null only when the category
                    // exists, and CategoriaId has a value here.
                    grupo = Raiz(linha.CategoriaId!.Value);
                    // Expenses are stored as negatives and flipped here. A positive entry, such as
                    // a refund, lowers its group and can push the group's total below zero into
                    // ForaDoDesenho.
                    valor = -v;
                }
                else if (linha.Natureza == null && v < 0)
                {
                    grupo = SemCategoria;
                    valor = -v; // Saída sem categoria.
                }
                else
                {
                    continue;
                }
            }
            else if (linha.Natureza == "receita")
            {
                grupo = Raiz(linha.CategoriaId!.Value);
                valor = v;
            }
            else if (linha.Natureza == null && linha.DasEmpresas != 0)
            {
                grupo = "Das suas empresas (pró-labore, dividendos)";
                valor = v;
            }
            else if (linha.Natureza == null && v > 0)
            {
                grupo = SemCategoria;
                valor = v;
            }
            else
            {
                continue;
            }

            // A new group starts at (0, 0).
            var actual = soma.GetValueOrDefault(grupo);
            soma[grupo] = (actual.Total + valor, actual.Qtd + 1);
        }

        // Grupos com total negativo ficam fora do desenho, anotados à parte.
        ForaDoDesenho = soma
            .Where(x => x.Value.Total < 0)
            .OrderBy(x => x.Value.Total)
            .Select(x => new GrupoNoPeriodo(x.Key, -x.Value.Total, x.Value.Qtd))
            .ToList();

        // Groups whose total is exactly zero appear in neither list.
        return soma
            .Where(x => x.Value.Total > 0)
            .OrderByDescending(x => x.Value.Total)
            .Select(x => new GrupoNoPeriodo(x.Key, x.Value.Total, x.Value.Qtd))
            .ToList();
    }

    /// <summary>
    /// This is also the group for an id that Raiz cannot find.
    /// </summary>
    public const string SemCategoria = "Sem categoria";

    /// <summary>As fatias que o desenho recebe: até 7 visíveis, ou 6 mais "Outras".</summary>
    public const int FatiasVisiveis = 6;
}

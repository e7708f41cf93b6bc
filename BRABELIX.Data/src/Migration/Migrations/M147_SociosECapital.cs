/*
 * Seeds two category trees into the categoria table, with each row taken from the Categorias
 * tuples and inserted only if no row already has its code. Up walks the tuples ordered by level,
 * so every parent is written before its children, and it resolves each parent's id by looking up
 * its code. Existing codes are skipped rather than updated, so running the migration again inserts
 * only the codes still missing.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Dois grupos para lançamentos entre o usuário e suas empresas: sócios e capital, do lado da PJ, e minhas
/// empresas, do lado da pessoa.
///
/// As folhas que não são consumo vão marcadas como tal. Uma categoria que já exista pelo código não é tocada.
/// </summary>
public sealed class M147_SociosECapital : IMigration
{
    /// <summary>
    /// V2-19 e V2-20, em ordem de pai para filhos.
    /// </summary>
    public static readonly (string Codigo, int Nivel, string? Pai, string Natureza, string Grupo, string Nome, bool Oculta)[] Categorias =
    [
        ("V2-19", 1, null, "despesa", "PJ — sócios e capital", "PJ — sócios e capital", false),
        ("V2-19-01", 2, "V2-19", "despesa", "PJ — sócios e capital", "Pagamentos aos sócios", false),
        ("V2-19-01-01", 3, "V2-19-01", "nao_consumo", "PJ — sócios e capital", "distribuição de lucros paga", true),
        ("V2-19-01-02", 3, "V2-19-01", "despesa", "PJ — sócios e capital", "JCP pago", false),
        ("V2-19-01-03", 3, "V2-19-01", "nao_consumo", "PJ — sócios e capital", "adiantamento a sócio", true),
        ("V2-19-02", 2, "V2-19", "despesa", "PJ — sócios e capital", "Capital e empréstimos de sócio", false),
        ("V2-19-02-01", 3, "V2-19-02", "nao_consumo", "PJ — sócios e capital", "capital integralizado", true),
        ("V2-19-02-02", 3, "V2-19-02", "nao_consumo", "PJ — sócios e capital", "devolução de capital", true),
        ("V2-19-02-03", 3, "V2-19-02", "nao_consumo", "PJ — sócios e capital", "empréstimo de sócio recebido", true),
        ("V2-19-02-04", 3, "V2-19-02", "nao_consumo", "PJ — sócios e capital", "empréstimo de sócio devolvido", true),
        ("V2-20", 1, null, "despesa", "Minhas empresas", "Minhas empresas", false),
        ("V2-20-01", 2, "V2-20", "despesa", "Minhas empresas", "Participações e capital", false),
        ("V2-20-01-01", 3, "V2-20-01", "nao_consumo", "Minhas empresas", "aporte de capital na empresa", true),
        ("V2-20-01-02", 3, "V2-20-01", "nao_consumo", "Minhas empresas", "devolução de capital recebida", true),
        ("V2-20-01-03", 3, "V2-20-01", "nao_consumo", "Minhas empresas", "compra de participação societária", true),
        ("V2-20-02", 2, "V2-20", "despesa", "Minhas empresas", "Empréstimos, reembolsos e adiantamentos", false),
        ("V2-20-02-01", 3, "V2-20-02", "nao_consumo", "Minhas empresas", "empréstimo à empresa", true),
        ("V2-20-02-02", 3, "V2-20-02", "nao_consumo", "Minhas empresas", "devolução do empréstimo recebida", true),
        ("V2-20-02-03", 3, "V2-20-02", "nao_consumo", "Minhas empresas", "reembolso recebido da empresa", true),
        ("V2-20-02-04", 3, "V2-20-02", "nao_consumo", "Minhas empresas", "adiantamento recebido da empresa", true),
    ];

    /// <summary>A versão.</summary>
    public int Version => 147;

    /// <summary>O nome.</summary>
    public string Name => "socios-e-capital";

    /// <summary>
    /// O que a migração faz.
    /// </summary>
    /// <param name="conn">A ligação aberta.</param>
    public void Up(SqliteConnection conn)
    {
        // A UTC timestamp at second precision with no offset suffix, computed once so that every
        // row inserted in this run shares the same creation time.
        var agora = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");

        // OrderBy is stable, so array order is kept within a level, and levels 1, 2 and 3 come in
        // that order. For example, V2-19-01 (level 2) is inserted before its child V2-19-01-01
        // (level 3) looks it up.
        foreach (var c in Categorias.OrderBy(x => x.Nivel))
        {
            using var cmd0 = conn.CreateCommand();
            cmd0.CommandText = "SELECT COUNT(*) FROM categoria WHERE codigo = $c;";
            cmd0.Parameters.AddWithValue("$c", c.Codigo);
            // The count comes back from SQLite as a 64-bit integer, which is why the cast to long
            // works. A matching code leaves the existing row exactly as it is.
            if ((long)cmd0.ExecuteScalar()! > 0) continue;

            long? pai = null;
            if (c.Pai != null)
            {
                using var p = conn.CreateCommand();
                p.CommandText = "SELECT id FROM categoria WHERE codigo = $c;";
                p.Parameters.AddWithValue("$c", c.Pai);
                // If the parent code has no row, the scalar is null, the pattern fails and pai
                // stays null, so the row is inserted without a parent.
                pai = p.ExecuteScalar() is long g ? g : null;
            }

            using var ins = conn.CreateCommand();
            // Every new row is active, and tratamento is always left NULL.
            ins.CommandText = "INSERT INTO categoria(nome,pai_id,natureza,ativa,criado_em,codigo,grupo,nao_consumo,tratamento,vigencia_inicio) " +
                "VALUES($nome,$pai,$nat,1,$agora,$cod,$grupo,$nc,NULL,$vig);";
            ins.Parameters.AddWithValue("$nome", c.Nome);
            // A null parent id is sent as DBNull, so the column stores SQL NULL.
            ins.Parameters.AddWithValue("$pai", pai is long v ? v : DBNull.Value);
            ins.Parameters.AddWithValue("$nat", c.Natureza);
            ins.Parameters.AddWithValue("$agora", agora);
            ins.Parameters.AddWithValue("$cod", c.Codigo);
            ins.Parameters.AddWithValue("$grupo", c.Grupo);
            // The nao_consumo column takes the Oculta flag, which is true on exactly the rows
            // whose Natureza is nao_consumo.
            ins.Parameters.AddWithValue("$nc", c.Oculta ? 1 : 0);
            // The same fixed start-of-validity value is written on every inserted row.
            ins.Parameters.AddWithValue("$vig", "2026-08-05");
            ins.ExecuteNonQuery();
        }
    }
}

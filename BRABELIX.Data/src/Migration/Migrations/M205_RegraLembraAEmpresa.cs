using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>ADR-180 — a regra aprendida guarda, além do padrão e do sinal, *qual empresa*
/// recebeu o lançamento.
///
/// Até aqui o padrão era só o histórico bruto e a regra nascia em Despesa ou em Receita: um
/// `complemento de pró-labore` que caía em Despesa gerava uma regra que a máquina nunca mais
/// casava, e todo pró-labore seguinte ia de novo para a revisão. Guardar a empresa e herdar o
/// sinal em quem aparece depois é o que quebra esse impasse — no lugar em que o precedente
/// nasce, não num patch por rubrica.
///
/// É backfill puro: linhas antigas ficam com empresa nula e continuam valendo como eram.
/// </summary>
public sealed class M205_RegraLembraAEmpresa : IMigration
{
    public int Version => 205;
    public string Name => "regra-lembra-a-empresa";

    public void Up(SqliteConnection conn)
    {
        // No regra_categoria table means no rules to extend.
        if ((int)conn.ExecuteScalar<long>(
                "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='regra_categoria'") == 0)
            return;

        // Returns early when the column is already there. That is the repeat-run case.
        if ((int)conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('regra_categoria') WHERE name='empresa_id'") > 0)
            return;

        // Existing rules get NULL for empresa_id and keep their old meaning. Deleting the company
        // clears the link, not the rule.
        conn.Execute("ALTER TABLE regra_categoria ADD COLUMN empresa_id INTEGER NULL " +
                     "REFERENCES pessoa_juridica(id) ON DELETE SET NULL");
    }
}

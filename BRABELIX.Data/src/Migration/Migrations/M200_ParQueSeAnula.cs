using Dapper;
using Microsoft.Data.Sqlite;
using System.Linq;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// O par que se anula deixa de entrar no Kakeibo e no relatório (US-015 T2).
///
/// A lei reconhece três formas de um movimento se cancelar — devolução de
/// compra, estorno de pagamento feito e estorno de recebimento não consumido
/// —, e até aqui a kakeiba nenhuma declarava *qual* delas. O estorno puro
/// bateu na grade e virou despesa: cinco mil e duzentos sumidos na conta de
/// quem comprou de novo.
///
/// Agora a pessoa une o par na tela do movimento e declara a razão (RS-023).
/// O que se anula guarda um ponteiro escrito na ponta em que aconteceu
/// depois — eventos_detalhe projeta a relação nas duas telas sem varrer a
/// tabela inteira.
///
/// Sem ligação nenhuma com o nascimento do movimento: o que se anula não
/// reclassifica o que anulou, e o motor devolve os dois movimentos à grade
/// exatamente como chegaram (RT-100, FDC-023). Por isso a categoria é de
/// movimento (não_consumo), sob o grupo V2-11-05: o que ela controla é o
/// caminho que o movimento trilha.
/// </summary>
public sealed class M200_ParQueSeAnula : IMigration
{
    public const string CodigoSemEfeito = "V2-11-05-09";

    public int Version => 200;
    public string Name => "par-que-se-anula";

    public void Up(SqliteConnection conn)
    {
        var cols = conn.Query<string>("SELECT name FROM pragma_table_info('lancamento')");
        // Column and index go in one Execute, so the index is only created when the column is
        // newly added.
        if (!cols.Any(n => n == "anulado_com_id"))
            conn.Execute(
                "ALTER TABLE lancamento ADD COLUMN anulado_com_id INTEGER NULL REFERENCES lancamento(id) ON DELETE SET NULL;" +
                "CREATE INDEX IF NOT EXISTS ix_lancamento_anulado_com ON lancamento(anulado_com_id);");

        // Inserts only when the code is still free and the parent V2-11-05 exists. Without the
        // parent nothing is inserted instead of leaving an orphan, and a second run finds the code
        // already taken.
        conn.Execute("""
            INSERT INTO categoria (nome, pai_id, natureza, ativa, criado_em, codigo, grupo, nao_consumo, natureza_orcamento, kakeibo)
            SELECT 'par que se anula (sem efeito)', (SELECT id FROM categoria WHERE codigo = 'V2-11-05'), 'nao_consumo', 1, datetime('now'), 'V2-11-05-09', 'Finanças', 1, 'fora_da_cesta', 'fora_da_cesta'
            WHERE NOT EXISTS (SELECT 1 FROM categoria WHERE codigo = 'V2-11-05-09') AND EXISTS (SELECT 1 FROM categoria WHERE codigo = 'V2-11-05');
            """);
    }
}

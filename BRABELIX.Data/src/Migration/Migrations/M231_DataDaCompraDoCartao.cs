using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// O lançamento guarda a data em que a coisa aconteceu, quando ela não é a do
/// caixa — o dia da compra no cartão (US-185 / RN-160).
///
/// Até aqui `data` ficava com as duas coisas: era a que validava o plano e a
/// que caía na conta. A compra de julho paga em agosto aparecia em agosto, e
/// quem a imputava em junho recebia o aviso de que o centavo ia para outro mês
/// — que era verdade, e errado. A alteração em volta de RN-042 troca quem
/// valida.
///
/// A coluna nasce nula. Nulo é "a data de caixa é a própria data de validade",
/// e assim todo lançamento escrito antes daqui entra sem ser tocado: quem não
/// pagou em cartão não tem o que guardar.
/// </summary>
public sealed class M231_DataDaCompraDoCartao : IMigration
{
    public int Version => 231;
    public string Name => "data-da-compra-do-cartao";

    public void Up(SqliteConnection conn)
    {
        // Skipped when lancamento is absent.
        if ((int)conn.ExecuteScalar<long>(
                "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='lancamento'") == 0)
            return;

        if ((int)conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('lancamento') WHERE name='data_compra'") == 0)
        {
            // NULL on every existing row, meaning no separate purchase date; the date in `data`
            // still applies.
            conn.Execute("ALTER TABLE lancamento ADD COLUMN data_compra TEXT NULL;");
        }
    }
}

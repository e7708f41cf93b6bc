using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Conta do exterior passa a carregar se rende de fato (RF-338).
///
/// Até aqui toa conta que não era custódia de bem tinha conta
/// corrente ou aplicação financeira, e cruzar exigia um dos dois:
/// declarava-se um saldo que nenhum rendimento acompanhava e a
/// tokeniz caía em código de declarar à toa. A conta parada existe
/// de verdade — dinheiro depositado e esquecido, corta-grama
/// escondido no nome errado — e ela não tem como aparecer no
/// rendimento externo. Esta coluna é o que diz se a conta de fato
/// rende.
///
/// Adicionada ao banco aberto sem nada que a separe do que já
/// estava lá, entra remunerada. Uma conta que existe, tem saldo e
/// nada a tira do rendimento externo é justamente a que esconde o
/// corta-grama da conta corrente num nome que a máquina não
/// reconhece, e quem importa um extrato não pensa nisso — quando
/// pensa, a máquina já errou. Marcar a toa é seguro de um jeito só:
/// um aviso. A regra é a mesma da aplicação financeira e do bem, que
/// comparam o saldo declarado ao ano anterior como rendimento.
/// Quem sabe que o dinheiro está parado a desmarca, uma conta por
/// vez.
/// </summary>
public sealed class M192_ContaDoExteriorRemunerada : IMigration
{
    public int Version => 192;
    public string Name => "conta-do-exterior-remunerada";

    public void Up(SqliteConnection conn)
    {
        // Without the table there is nothing to alter; a fresh schema that lacks
        // aplicacao_exterior simply skips this step.
        if ((int)conn.ExecuteScalar<long>(
                "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='aplicacao_exterior'") == 0)
            return;

        if ((int)conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('aplicacao_exterior') WHERE name='remunerada'") == 0)
        {
            // DEFAULT 1 is what every row already in the table receives, so each existing account
            // starts as remunerada; the CHECK keeps the value to 0 or 1.
            conn.Execute(
                "ALTER TABLE aplicacao_exterior ADD COLUMN remunerada INTEGER NOT NULL DEFAULT 1 CHECK (remunerada IN (0, 1));");
        }
    }
}

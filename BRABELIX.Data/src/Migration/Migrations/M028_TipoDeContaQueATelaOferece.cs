using BRABELIX.Data;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>M028 — o CHECK de <c>conta.tipo</c> passa a aceitar os tipos que a tela oferece.</summary>
/// <remarks>
/// <para><b>O defeito, pequeno e real: a tela oferecia <c>exterior</c>, e o banco recusava.</b> O
/// <c>CHECK</c> da M003 listava <c>('corrente','poupanca','cartao','corretora','investimento','outra')</c>,
/// e <c>TiposConta.Tipos</c> acrescentou <c>exterior</c> e <c>dinheiro</c> em algum momento sem que a
/// migração os acompanhasse. Quem escolhia «Exterior» no formulário até preenchia o resto e tomava um
/// erro de <c>CHECK violation</c>.</para>
/// <para><c>exterior</c> não é enfeite: o tipo diz em que moeda a conta responde, e
/// <c>conta.moeda DEFAULT 'BRL'</c> seria, para o dólar, uma mentira silenciosa por <i>default</i>.
/// <c>dinheiro</c> é o caixa físico, e nasce com a promessa do NT-27 de «cartão e dinheiro aceitos como
/// fonte» — que não poderia cumprir-se, porque a conta onde o gasto caía não existiria.</para>
/// <para><c>outra</c> fica no CHECK como estava: é o coringa que o tipo do M003 já declarava existir. A
/// tela não o oferece, mas dado legado que o use continua carregável.</para>
/// </remarks>
public sealed class M028_TipoDeContaQueATelaOferece : IMigration
{
    public int Version => 28;
    public string Name => "o-banco-aceita-os-tipos-de-conta-que-a-tela-oferece";

    /// <summary>
    /// conta is referenced by other tables and by itself through sucede_conta_id. Dropping it with
    /// foreign keys enforced would run SQLite's implicit delete against those references.
    /// </summary>
    public bool PrecisaFkDesligada => true;

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        // Reads the live column list so the rebuild carries the M026 and M027 columns, and any
        // later ones, in their current order.
        var colunas = new List<string>();
        using (var c = conn.CreateCommand())
        {
            c.CommandText = "SELECT name FROM pragma_table_info('conta');";
            using var r = c.ExecuteReader();
            while (r.Read()) colunas.Add(r.GetString(0));
        }

        // Mapping happens before Reconstruir, so an unknown column throws while conta is still
        // intact.
        var definicoes = string.Join(",\n    ", colunas.Select(DefinicaoDaColuna));

        // No SELECT expressions are passed, so values are copied as they are. A row whose tipo is
        // outside the eight, or whose ativa is outside 0 and 1, makes the copy fail.
        ReconstrutorDeTabela.Reconstruir(conn, "conta", $"""
            CREATE TABLE conta_nova (
                {definicoes},
                -- ✅ OS OITO: os seis do M003 mais os dois que a tela oferecia e o banco recusava.
                -- ⚠️ `outra` continua sendo o coringa declarado do M003 — a tela não o oferece (ninguém
                --    escolhe «outra»), mas dado legado que o use não pode virar linha muda.
                CHECK (tipo IN ('corrente','poupanca','cartao','corretora','investimento','exterior','dinheiro','outra')),
                CHECK (ativa IN (0,1))
            );
            """, "conta_nova", colunas);
    }

    // 🔴 REPETEM as da M003 + as colunas da M026 e da M027 — derrubar a `conta` sem definir uma coluna a
    // perderia em silêncio.
    private static string DefinicaoDaColuna(string nome) => nome switch
    {
        "id" => "id INTEGER PRIMARY KEY AUTOINCREMENT",
        "nome" => "nome TEXT NOT NULL",
        "tipo" => "tipo TEXT NOT NULL",
        "moeda" => "moeda TEXT NOT NULL DEFAULT 'BRL'",
        "instituicao" => "instituicao TEXT",
        "ativa" => "ativa INTEGER NOT NULL DEFAULT 1",
        "criado_em" => "criado_em TEXT NOT NULL",
        "pessoa_id" => "pessoa_id INTEGER NULL REFERENCES pessoa(id) ON DELETE RESTRICT",
        "encerrada_em" => "encerrada_em TEXT NULL",
        "sucede_conta_id" => "sucede_conta_id INTEGER NULL REFERENCES conta(id) ON DELETE RESTRICT",
        _ => throw new InvalidOperationException(
            $"A coluna '{nome}' da tabela `conta` não tem definição na M028. Reconstruir sem conhecê-la a "
            + "perderia em silêncio — acrescente-a aqui."),
    };
}

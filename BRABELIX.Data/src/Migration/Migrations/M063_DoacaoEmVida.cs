/*
 * Adds the 'doado' situation to bem and a doacao table that records a gift of a bem or of a
 * lancamento. Up first reads the current column names of bem and turns each into a fixed
 * definition through DefinicaoDaColuna. It passes the generated CREATE TABLE and the column list
 * to ReconstrutorDeTabela.Reconstruir. Once that call returns, it creates doacao and moves the
 * 'doações' category to non-consumption.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// U223 — <c>doacao</c> e a situação <c>'doado'</c> (ADR 0044 decisão 1.1).
/// <para>A doação é a IRMÃ da venda: mesmo mecanismo de soft-close, ficha própria para nunca virar
/// caixa de gaveta.</para>
/// <para>SQLite não troca CHECK de coluna: a tabela <c>bem</c> é reconstruída via
/// <see cref="ReconstrutorDeTabela"/>.</para>
/// <para>A fonte da lista de colunas é a detecção de runtime
/// <c>SELECT name FROM pragma_table_info('bem')</c>, com a definição de cada uma mapeada em ordem
/// determinística. Uma coluna desconhecida faz a migration FALHAR ALTO, para que o mapa seja
/// acrescentado antes de seguir.</para>
/// </summary>
public sealed class M063_DoacaoEmVida : IMigration
{
    public int Version => 63;
    public string Name => "doacao-em-vida";

    public bool PrecisaFkDesligada => true;

    public void Up(SqliteConnection conn)
    {
        var colunas = new List<string>();
        using (var lista = conn.CreateCommand())
        {
            lista.CommandText = "SELECT name FROM pragma_table_info('bem');";
            using var leitor = lista.ExecuteReader();
            while (leitor.Read()) colunas.Add(leitor.GetString(0));
        }

        // string.Join enumerates the lazy Select at once, so an unmapped column throws here,
        // before Reconstruir receives anything. Example: the columns id, descricao and situacao
        // produce three definitions joined by a comma and a newline. The trailing comma in the
        // template separates them from the table-level CHECK.
        var definicoes = string.Join(",\n    ", colunas.Select(DefinicaoDaColuna));
        // The name 'bem_nova' appears both inside ddlDaNova and as nomeProvisorio, and
        // colunasPreservadas is the list just read, so changing any one of them needs matching
        // changes to the others.
        ReconstrutorDeTabela.Reconstruir(
            conn,
            tabela: "bem",
            ddlDaNova: $"""

                CREATE TABLE bem_nova (
                    {definicoes},
                    -- U223: 'doado' entra — a doação é a IRMÃ da venda (mesmo soft-close, ficha própria)
                    CHECK (situacao IN ('ativo','vendido','baixado','doado'))
                );
                """,
            nomeProvisorio: "bem_nova",
            colunasPreservadas: colunas);
        using var cmd = conn.CreateCommand();
        // The doacao CHECKs reject a row when bem_id and lancamento_id are both NULL, when
        // tipo_destino is 'dependente' and donatario_pessoa_id is NULL, or when usufruto holds any
        // text other than the one listed. A 'fora' gift with no donatario is accepted. The
        // nao_consumo = 0 filter leaves rows that are already marked untouched, so repeating this
        // UPDATE changes nothing.
        cmd.CommandText = """

            CREATE TABLE IF NOT EXISTS doacao (
                id                        INTEGER PRIMARY KEY AUTOINCREMENT,
                bem_id                    INTEGER NULL REFERENCES bem(id)          ON DELETE RESTRICT,
                lancamento_id             INTEGER NULL REFERENCES lancamento(id)   ON DELETE RESTRICT,
                data                      TEXT NOT NULL,
                tipo_destino              TEXT NOT NULL CHECK (tipo_destino IN ('dependente','fora')),
                donatario_pessoa_id       INTEGER NULL REFERENCES pessoa(id)       ON DELETE RESTRICT,
                donatario_beneficiario_id INTEGER NULL REFERENCES beneficiario(id) ON DELETE RESTRICT,
                valor                     TEXT NOT NULL,   -- o CUSTO QUE VIAJA (ou o valor de mercado, se escolhido)
                a_valor_de_mercado        INTEGER NOT NULL DEFAULT 0 CHECK (a_valor_de_mercado IN (0,1)),
                -- «carro-estrada» (registro SEM apuração): usufruto e adiantamento de legítima só se guardam
                usufruto                  TEXT NULL CHECK (usufruto IS NULL OR usufruto = 'nua_propriedade_usufruto_reservado'),
                adiantamento_legitima     INTEGER NOT NULL DEFAULT 0 CHECK (adiantamento_legitima IN (0,1)),
                criado_em                 TEXT NOT NULL,
                -- doação é DE ALGO: um bem, ou um lançamento (dinheiro)
                CHECK (bem_id IS NOT NULL OR lancamento_id IS NOT NULL),
                -- destino 'dependente' exige a pessoa (é o titular novo); 'fora' pode não ter cadastro
                CHECK (tipo_destino <> 'dependente' OR donatario_pessoa_id IS NOT NULL)
            );
            CREATE INDEX IF NOT EXISTS ix_doacao_bem  ON doacao(bem_id);
            CREATE INDEX IF NOT EXISTS ix_doacao_data ON doacao(data);

            -- U223 §1.2 (decisão do dono): doação ⛔ é despesa — o mecanismo é o MESMO do aporte
            -- (natureza 'nao_consumo'; o CHECK do banco exige as DUAS colunas coerentes, e ele mordeu
            -- a 1ª versão deste UPDATE que só trocava a bandeira)
            UPDATE categoria SET natureza = 'nao_consumo', nao_consumo = 1
             WHERE nome = 'doações' AND nao_consumo = 0;
            """;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Each definition is the full text used for the rebuilt column, whatever the old declaration
    /// said. Situacao carries only its default here, because its allowed values live in the
    /// table-level CHECK of ddlDaNova.
    /// </summary>
    private static string DefinicaoDaColuna(string nome) => nome switch
    {
        "id"             => "id INTEGER PRIMARY KEY AUTOINCREMENT",
        "descricao"      => "descricao TEXT NOT NULL",
        "grupo_dirpf"    => "grupo_dirpf TEXT",
        "data_aquisicao" => "data_aquisicao TEXT NOT NULL",
        "situacao"       => "situacao TEXT NOT NULL DEFAULT 'ativo'",
        "data_saida"     => "data_saida TEXT",
        "valor_saida"    => "valor_saida TEXT",
        "origem_id"      => "origem_id INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT",
        "criado_em"      => "criado_em TEXT NOT NULL",
        "politica_custo" => "politica_custo TEXT NOT NULL DEFAULT 'total'",
        "valor_mercado"  => "valor_mercado TEXT NULL",
        "valor_mercado_em" => "valor_mercado_em TEXT NULL",
        "pessoa_id"      => "pessoa_id INTEGER NULL REFERENCES pessoa(id) ON DELETE RESTRICT",
        _ => throw new InvalidOperationException(
            "A coluna '" + nome + "' da tabela `bem` não tem definição na M063. " +
            "Reconstruir sem conhecê-la a perderia em silêncio — acrescente-a aqui.")
    };
}

using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Perdas e imposto pago no exterior (RF-354).
///
/// A Anexo HTML da retenção na fonte abre, depois dos grupos de rendimento, a
/// tabela "Rendimentos sobre os quais incidiu retenção do IRRF no Brasil
/// (Perdas)": grupo 38 (cripto), 39 (derivativos) e 40 (ETF). Até aqui o
/// gerador só emitia o lado do rendimento, então o que cruzava não era
/// declarado em lado nenhum.
///
/// A tabela guarda os valores exatos da declaração, perda em negativo: elas
/// entram nos totais com o sinal trocado e em "Total Geral" reduzem o que fica
/// para declarar em Bens. A chave natural, além dos totais por grupo, vai na
/// discriminação de cada linha.
/// </summary>
public sealed class M195_ResultadoDoExteriorDeclarado : IMigration
{
    public int Version => 195;
    public string Name => "resultado-do-exterior-declarado";

    public void Up(SqliteConnection conn)
    {
        // One command carries both statements; Microsoft.Data.Sqlite runs each statement in the
        // CommandText in turn.
        using var cmd = conn.CreateCommand();
        // Amounts are TEXT with default '0', and losses are stored as negative values. origem_id
        // cascades, so removing the import removes its rows, while removing the person only nulls
        // pessoa_id.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS exterior_resultado_declarado (
                id                  INTEGER PRIMARY KEY AUTOINCREMENT,
                pessoa_id           INTEGER NULL REFERENCES pessoa(id) ON DELETE SET NULL,
                cpf_declarante      TEXT NOT NULL DEFAULT '',
                ano                 INTEGER NOT NULL,
                discriminacao       TEXT NOT NULL DEFAULT '',
                grupo_codigo        TEXT NOT NULL DEFAULT '',
                rendimento_ou_perda TEXT NOT NULL DEFAULT '0',
                imposto_pago        TEXT NOT NULL DEFAULT '0',
                origem_id           INTEGER NULL REFERENCES origem_import(id) ON DELETE CASCADE,
                criado_em           TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_exterior_resultado_declarado_ano ON exterior_resultado_declarado(ano, pessoa_id);
            """;
        // Both statements use IF NOT EXISTS, so running again leaves the existing table and index
        // as they are.
        cmd.ExecuteNonQuery();
    }
}

/*
 * Widens the allowed index codes so the single INCC becomes incc_m, incc_di and incc_10 in both
 * meta and serie_indice, and adds serie_ipca_grupo, which holds the monthly IPCA variation and
 * official weight per group. SQLite cannot change a column CHECK, so meta and serie_indice are
 * each rebuilt in four steps: create a new table, copy every row with legacy 'incc' mapped to
 * 'incc_m', drop the old table, then rename the new one. Everything runs as one multi-statement
 * command from Up.
 */
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// U148 — o INCC vira três versões (a meta guarda em qual delas corrigir),
/// e o IPCA abre por grupo.
/// </summary>
public sealed class M054_InccEmTresVersoesEIpcaPorGrupo : IMigration
{
    public int Version => 54;
    public string Name => "incc-em-tres-versoes-e-ipca-por-grupo";

    /// <summary>
    /// SQLite NÃO POSSUI <c>ALTER TABLE … DROP/ALTER CHECK</c>: a tabela PRECISA ser REESCRITA
    /// (tabela-nova → copiar → dropar → renomear). Sem cascata — só ENTRA valor novo nos CHECKs,
    /// nada que uma linha antiga viole.
    /// </summary>
    public bool PrecisaFkDesligada => true;

    /// <summary>
    /// Worked trace for meta: a row with indice_correcao 'incc' and indice_confirmado 1 becomes
    /// 'incc_m' and 0. A row with 'ipca' and 1 stays 'ipca' and 1. A row with NULL keeps NULL and
    /// its flag, because NULL = 'incc' is not true and the ELSE branch returns the value unchanged.
    /// Any other stored value outside the new list fails the new CHECK and stops the copy.
    /// </summary>
    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The rename has to follow the drop, because the old name is taken until then. Dropping a
        // table also drops any index it had, so ix_serie_indice_comp is created after the rename,
        // on the final serie_indice. The copies name their columns and keep each id, so existing
        // ids do not change. In serie_indice, mapping 'incc' to 'incc_m' meets UNIQUE (indice,
        // competencia): if one month already holds both codes, the insert aborts. For competencia,
        // '2024-07' passes, '2024-7' fails the GLOB and '2024-13' fails the '01' to '12' text
        // range.
        cmd.CommandText = """

            -- ═══ 1 · a META aceita as tres versoes (e a 'pessoal', que a Fase 4 liga) ══════════════════════
            -- ⚠️ SQLite nao troca CHECK de coluna: a tabela se RECONSTROI. A M051 ja fez isto com a mesma
            --    tabela, entao o caminho e o da casa. ⛔ Nada de dado se perde: a copia e coluna a coluna.
            CREATE TABLE meta_nova (
                id                    INTEGER PRIMARY KEY AUTOINCREMENT,
                nome                  TEXT NOT NULL,
                alvo                  TEXT NOT NULL,
                data_alvo             TEXT,
                horizonte             TEXT NOT NULL CHECK (horizonte IN ('curto','medio','longo')),
                horizonte_confirmado  INTEGER NOT NULL DEFAULT 0 CHECK (horizonte_confirmado IN (0,1)),
                tipo                  TEXT NOT NULL DEFAULT 'etiqueta' CHECK (tipo IN ('etiqueta','medida')),
                encerrada_em          TEXT,
                criado_em             TEXT NOT NULL,
                objetivo              TEXT NOT NULL DEFAULT 'outro'
                    CHECK (objetivo IN ('reserva','imovel','veiculo','viagem','educacao','aposentadoria','outro')),
                -- 🔴 U148 · o INCC em TRES versoes + a inflacao PESSOAL.
                --    ⚠️ NULL = ainda nao decidido (o app PERGUNTA); 'nenhum' = decidido a NAO corrigir.
                indice_correcao       TEXT NULL
                    CHECK (indice_correcao IS NULL OR
                           indice_correcao IN ('ipca','incc_m','incc_di','incc_10','pessoal','nenhum')),
                indice_confirmado     INTEGER NOT NULL DEFAULT 0 CHECK (indice_confirmado IN (0,1)),
                alvo_em               TEXT NULL
            );

            INSERT INTO meta_nova (id,nome,alvo,data_alvo,horizonte,horizonte_confirmado,tipo,encerrada_em,
                                   criado_em,objetivo,indice_correcao,indice_confirmado,alvo_em)
            SELECT id,nome,alvo,data_alvo,horizonte,horizonte_confirmado,tipo,encerrada_em,criado_em,objetivo,
                   -- 🔑 'incc' vira 'incc_m' (o padrao sugerido)...
                   CASE WHEN indice_correcao = 'incc' THEN 'incc_m' ELSE indice_correcao END,
                   -- ...e ZERA a confirmacao: confirmar entre UM nao e escolher entre TRES.
                   CASE WHEN indice_correcao = 'incc' THEN 0 ELSE indice_confirmado END,
                   alvo_em
            FROM meta;

            DROP TABLE meta;
            ALTER TABLE meta_nova RENAME TO meta;

            -- ═══ 2 · a SERIE aceita as tres versoes ════════════════════════════════════════════════════════
            -- ⛔ 'pessoal' NAO entra aqui: ela nao e COLETADA, e CALCULADA (Fase 3). Serie e o que vem de fora.
            CREATE TABLE serie_indice_nova (
                id          INTEGER PRIMARY KEY AUTOINCREMENT,
                indice      TEXT NOT NULL CHECK (indice IN ('ipca','incc_m','incc_di','incc_10')),
                competencia TEXT NOT NULL
                            CHECK (competencia GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]'
                                   AND substr(competencia,6,2) BETWEEN '01' AND '12'),
                variacao    TEXT NOT NULL,
                fonte       TEXT NOT NULL,
                criado_em   TEXT NOT NULL,
                UNIQUE (indice, competencia)
            );
            INSERT INTO serie_indice_nova (id,indice,competencia,variacao,fonte,criado_em)
            SELECT id, CASE WHEN indice = 'incc' THEN 'incc_m' ELSE indice END,
                   competencia, variacao, fonte, criado_em
            FROM serie_indice;
            DROP TABLE serie_indice;
            ALTER TABLE serie_indice_nova RENAME TO serie_indice;
            CREATE INDEX ix_serie_indice_comp ON serie_indice(indice, competencia);

            -- ═══ 3 · o IPCA POR GRUPO — eixo proprio, tabela propria ═══════════════════════════════════════
            CREATE TABLE serie_ipca_grupo (
                id           INTEGER PRIMARY KEY AUTOINCREMENT,
                -- os NOVE grupos oficiais, nas MESMAS chaves do de-para da M048 (conferido nome a nome)
                grupo        TEXT NOT NULL CHECK (grupo IN (
                                 'alimentacao_e_bebidas','habitacao','artigos_de_residencia','vestuario',
                                 'transportes','saude_e_cuidados_pessoais','despesas_pessoais','educacao',
                                 'comunicacao')),
                competencia  TEXT NOT NULL
                             CHECK (competencia GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]'
                                    AND substr(competencia,6,2) BETWEEN '01' AND '12'),
                -- variacao do MES, em FRACAO ('0.0043' = 0,43%)
                variacao     TEXT NOT NULL,
                -- ⚠️ o PESO OFICIAL do grupo no IPCA daquele mes, tambem em FRACAO. E a cesta do brasileiro
                --    medio: e contra ela que a cesta do usuario ganha sentido.
                peso_oficial TEXT NULL,
                fonte        TEXT NOT NULL,
                criado_em    TEXT NOT NULL,
                UNIQUE (grupo, competencia)
            );
            CREATE INDEX ix_serie_ipca_grupo_comp ON serie_ipca_grupo(competencia);
            """;
        // Microsoft.Data.Sqlite runs the statements of the command text one after another. The
        // first one that fails, such as a CHECK or UNIQUE violation during a copy, raises a
        // SqliteException, and the statements after it are not run.
        cmd.ExecuteNonQuery();
    }
}

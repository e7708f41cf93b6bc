using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Migração 53 — a <b>META</b> ganha o <b>OBJETIVO</b> e o <b>ÍNDICE DE CORREÇÃO</b> do alvo,
/// + a tabela <b>serie_indice</b> (a variação mensal de cada índice, com a sua fonte).
/// <para>
/// <c>indice_correcao</c> <c>NULL</c> = ainda não decidido; <c>'nenhum'</c> = decidido a não
/// corrigir. <c>indice_confirmado</c> marca a escolha como confirmada.
/// </para>
/// <para>
/// <c>alvo_em</c> é a data em que o ALVO NOMINAL foi dito — o marco da correção. O nominal
/// é o FATO.
/// </para>
/// <para>
/// <b>BACKFILL do marco de correção</b>: as metas existentes recebem em <c>alvo_em</c> o dia
/// de <c>criado_em</c> deslocado em −3h (UTC → horário de Brasília) · idempotente
/// (WHERE NULL).
/// </para>
/// </summary>
public sealed class M053_MetaGanhaObjetivoEIndice : IMigration
{
    public int Version => 53;
    public string Name => "meta-ganha-objetivo-e-indice";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Existing metas get objetivo 'outro', which passes its CHECK. The backfill shifts the UTC
        // stamp back three hours before taking the day, so a meta created at 01:30 UTC on the
        // first of a month gets the last day of the previous month. A criado_em that date() cannot
        // parse yields NULL, leaving alvo_em NULL. The competencia GLOB fixes the length at 7, and
        // the substr test allows only months 01 to 12, so a 13th month or a value with a day
        // appended is rejected.
        cmd.CommandText = @"
ALTER TABLE meta ADD COLUMN objetivo TEXT NOT NULL DEFAULT 'outro'
    CHECK (objetivo IN ('reserva','imovel','veiculo','viagem','educacao','aposentadoria','outro'));
-- ⚠️ NULL = ainda nao decidido (o app PERGUNTA); 'nenhum' = decidido a NAO corrigir. Sao coisas
--    diferentes, e a sentinela distingue — a licao da M048 outra vez.
ALTER TABLE meta ADD COLUMN indice_correcao TEXT NULL
    CHECK (indice_correcao IS NULL OR indice_correcao IN ('ipca','incc','nenhum'));
ALTER TABLE meta ADD COLUMN indice_confirmado INTEGER NOT NULL DEFAULT 0
    CHECK (indice_confirmado IN (0,1));
-- 🔑 A data em que o ALVO NOMINAL foi dito. ⛔ O nominal nunca se perde: ele e o FATO
--    («voce quis 50 mil em marco»), e a correcao conta a partir daqui.
ALTER TABLE meta ADD COLUMN alvo_em TEXT NULL;
-- 🛡️ U147-R · BACKFILL: sem ele a meta legada cairia no fallback `criado_em`, que e carimbo UTC
--    comparado com data LOCAL — e um mes inteiro de correcao sumiria calado. -3h = Brasilia (fixo
--    desde 2019, sem horario de verao), a mesma referencia do dominio fiscal desta casa.
UPDATE meta SET alvo_em = date(criado_em, '-3 hours') WHERE alvo_em IS NULL;

CREATE TABLE serie_indice (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    indice      TEXT NOT NULL CHECK (indice IN ('ipca','incc')),
    -- competencia = 'aaaa-mm' (o mes fechado). A granularidade do IPCA e MENSAL.
    -- 🛡️ U147-R · o FORMATO e contrato do BANCO: sete classes fixas travam o comprimento em 7, e o
    --    mes valido faz a ordem lexicografica ser a cronologica. Sem isto, '2026-07-01' entrava na
    --    janela e a contagem de completude mentia (guarda que CONTA em vez de IDENTIFICAR).
    competencia TEXT NOT NULL
                CHECK (competencia GLOB '[0-9][0-9][0-9][0-9]-[0-9][0-9]'
                       AND substr(competencia,6,2) BETWEEN '01' AND '12'),
    -- variacao do MES, em FRACAO ('0.0043' = 0,43%). TEXT-decimal, como todo numero desta casa.
    variacao    TEXT NOT NULL,
    -- ⚠️ numero de indice sem FONTE e numero de ninguem
    fonte       TEXT NOT NULL,
    criado_em   TEXT NOT NULL,
    UNIQUE (indice, competencia)
);
CREATE INDEX ix_serie_indice_comp ON serie_indice(indice, competencia);";
        cmd.ExecuteNonQuery();
    }
}

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// <b>M026 — Onda A, o chão da exibição: DONO DA CONTA, PAPEL DA PESSOA, VÍNCULO DE DEPENDÊNCIA DATADO</b>
/// (U37). Três adições, e a separação que conta é a F-01 («Titular», «Cônjuge», «Dependente» eram três
/// estados do mesmo rótulo — faltava o conceito inteiro).
/// </summary>
/// <remarks>
/// <para>Aditiva — `ALTER TABLE ADD COLUMN` e `CREATE TABLE`.</para>
///
/// <para>O V1 guarda a dependência como estado atual da pessoa e não registra `vigente_até`: a soma segue
/// até HOJE. É o defeito que o vínculo datado corrige aqui.</para>
/// </remarks>
public sealed class M026_PessoaPapelEVinculo : IMigration
{
    public int Version => 26;
    public string Name => "dono-da-conta-papel-da-pessoa-e-vinculo-datado";

    /// <summary>
    /// Os papéis que o núcleo CONHECE — o sufixo espelha o <c>parentesco</c> do Quicken. <c>socio</c>
    /// entra na LISTA DE TODA DEPENDÊNCIA (F7) e <b>nunca</b> é dependente de imposto, e isto é regra de
    /// NEGÓCIO do V1.
    /// </summary>
    public const string PapeisSql =
        "'titular','conjuge','dependente_filho','dependente_enteado','dependente_pais_avos',"
        + "'dependente_irmao','dependente_menor_tutela','dependente_incapaz','dependente_outro','socio'";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        // Dates in vinculo_dependencia are compared as text, in both the period CHECK and the
        // overlap trigger, so they order correctly only as zero-padded YYYY-MM-DD. Bounds are
        // inclusive: a link ending on day D and a new one starting on D overlap, so the next link
        // must start the day after. An open link, with vigente_ate NULL, blocks every later start
        // until it is closed.
        using var cmd = conn.CreateCommand();
        // The $$ raw string keeps single braces literal and interpolates only {{PapeisSql}}, so
        // the role list is fixed into the CHECK when this runs. A role added to PapeisSql later
        // does not reach databases already migrated.
        cmd.CommandText = $$"""

            -- ═══ 1 · A PESSOA GANHA PAPEL ══════════════════════════════════════════════════════════════
            -- ⚠️ DEFAULT 'titular': numa base existente há no máximo uma pessoa, e ela é o titular. Deixar
            --    NULL obrigaria toda leitura a tratar o caso «papel desconhecido», que não existe de verdade.
            ALTER TABLE pessoa ADD COLUMN papel TEXT NOT NULL DEFAULT 'titular'
                CHECK (papel IN ({{PapeisSql}}));

            -- 🔑 A MARCA FISCAL, separada do papel — e a separação é do V1 (`is_irpf_dependent`).
            -- ⚠️ Cônjuge é um PAPEL e pode ou não ser dependente na declaração; filho maior que trabalha é
            --    `dependente_filho` de parentesco e NÃO é dependente fiscal. Colapsar os dois erraria a base
            --    de cálculo — que é justamente onde isto vira dinheiro.
            ALTER TABLE pessoa ADD COLUMN dependente_irpf INTEGER NOT NULL DEFAULT 0
                CHECK (dependente_irpf IN (0,1));

            CREATE INDEX IF NOT EXISTS ix_pessoa_papel ON pessoa(papel);

            -- ═══ 2 · A CONTA GANHA DONO ════════════════════════════════════════════════════════════════
            -- 🔴 É a lacuna que a leitura do V1 achou, e a maior: sem ela a árvore por pessoa não existe.
            -- ⚠️ NULL-ável de propósito: base existente cai em «Não vinculadas» (o V1 chama assim), em vez
            --    de a migração ADIVINHAR um dono. ⛔ Chutar o titular aqui seria escrever dado que ninguém
            --    conferiu — e dado inventado numa base fiscal não tem conserto depois.
            ALTER TABLE conta ADD COLUMN pessoa_id INTEGER NULL REFERENCES pessoa(id) ON DELETE RESTRICT;

            CREATE INDEX IF NOT EXISTS ix_conta_pessoa ON conta(pessoa_id);

            -- ═══ 3 · O VÍNCULO DE DEPENDÊNCIA, DATADO ══════════════════════════════════════════════════
            -- 🔑 Aqui está a diferença para o V1: lá é um campo na pessoa (estado atual); aqui é um FATO DE
            --    PERÍODO. «Em 2025 é dependente, em 2026 é independente» só é exprimível assim.
            CREATE TABLE IF NOT EXISTS vinculo_dependencia (
                id            INTEGER PRIMARY KEY AUTOINCREMENT,
                dependente_id INTEGER NOT NULL REFERENCES pessoa(id) ON DELETE RESTRICT,
                titular_id    INTEGER NOT NULL REFERENCES pessoa(id) ON DELETE RESTRICT,
                -- ⚠️ DATA, não ano — decisão do dono, e ela é o que a migração patrimonial precisa.
                vigente_de    TEXT NOT NULL,
                -- 🔑 NULL = VIGENTE. O aberto é o caso normal; fechar é o evento.
                vigente_ate   TEXT NULL,
                motivo        TEXT NULL,
                criado_em     TEXT NOT NULL,

                -- ⛔ Ninguém depende de si mesmo. Um ciclo aqui viraria laço infinito na projeção da árvore.
                CHECK (dependente_id <> titular_id),
                -- ⚠️ Período coerente: fim antes do início seria um vínculo que nunca existiu.
                CHECK (vigente_ate IS NULL OR vigente_ate >= vigente_de)
            );

            CREATE INDEX IF NOT EXISTS ix_vinculo_dependente ON vinculo_dependencia(dependente_id, vigente_de);
            CREATE INDEX IF NOT EXISTS ix_vinculo_titular    ON vinculo_dependencia(titular_id, vigente_de);

            -- 🔴 A TRAVA QUE IMPEDE A DUPLA DEPENDÊNCIA NA MESMA DATA.
            -- ⚠️ Uma pessoa não pode ser dependente de DUAS ao mesmo tempo: a Receita não sabe processar
            --    isso, e a base de cálculo de um dos dois estaria errada sem ninguém ver.
            -- 🔑 SQLite não tem EXCLUDE de intervalo, então a trava é um TRIGGER — que é como a casa já
            --    resolve invariante de período (o mecanismo dos BEFORE DELETE da U18).
            CREATE TRIGGER IF NOT EXISTS trg_vinculo_sem_sobreposicao
            BEFORE INSERT ON vinculo_dependencia
            FOR EACH ROW
            WHEN EXISTS (
                SELECT 1 FROM vinculo_dependencia v
                 WHERE v.dependente_id = NEW.dependente_id
                   AND (v.vigente_ate IS NULL OR v.vigente_ate >= NEW.vigente_de)
                   AND (NEW.vigente_ate IS NULL OR NEW.vigente_ate >= v.vigente_de)
            )
            BEGIN
                SELECT RAISE(ABORT, 'ja existe vinculo de dependencia vigente para esta pessoa no periodo');
            END;
            """;
        // All statements run in order in this one call. The pessoa and conta ALTERs have no
        // existence guard, so this runs only on a database without those columns. NOT NULL DEFAULT
        // gives every existing pessoa 'titular' and 0, both inside their CHECKs.
        cmd.ExecuteNonQuery();
    }
}

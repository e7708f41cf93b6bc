using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>v91 — O evento corporativo: desdobramento, grupamento e bonificação (v1.42.0).</summary>
public sealed class M091_EventoCorporativo : IMigration
{
    public int Version => 91;
    public string Name => "evento-corporativo";

    // O fator é a quantidade nova por 1 antiga (desdobramento e grupamento) ou a fração extra
    // da bonificação. O custo da bonificação vem da companhia: `custo_unitario` guarda só o
    // resultado em reais por ação nova; NULL = sem custo.
    public void Up(SqliteConnection conn)
    {
        // Fator is the new quantity per old share, so 100 shares become 200 after a split with
        // fator 2 and 10 after a reverse split with fator 0.1; a bonus with fator 0.1 adds 10 new
        // shares to 100. ON DELETE RESTRICT blocks deleting an asset that has events. The index
        // orders events per asset by day, with id breaking ties between events on the same day.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """

            CREATE TABLE IF NOT EXISTS evento_corporativo (
                id             INTEGER PRIMARY KEY AUTOINCREMENT,
                ativo_id       INTEGER NOT NULL REFERENCES ativo(id) ON DELETE RESTRICT,
                data           TEXT NOT NULL,
                tipo           TEXT NOT NULL CHECK (tipo IN ('desdobramento','grupamento','bonificacao')),
                fator          TEXT NOT NULL,          -- decimal em TEXT (o TypeHandler da casa): quantidade nova por 1 antiga, ou a fração extra da bonificação
                custo_unitario TEXT,                   -- bonificação: o custo atribuído pela companhia a cada ação nova; NULL = sem custo
                observacao     TEXT,
                criado_em      TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_evento_corporativo_ativo_data ON evento_corporativo(ativo_id, data, id);
            """;
        cmd.ExecuteNonQuery();
    }
}

/// <summary>v92 — O saldo que o banco INFORMA na tela do empréstimo ou do financiamento.</summary>
public sealed class M092_SaldoInformadoDoContrato : IMigration
{
    public int Version => 92;
    public string Name => "saldo-informado-do-contrato";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Aditivo: dois campos soltos, nenhum dado muda de valor.
        cmd.CommandText = "ALTER TABLE contrato_financiamento ADD COLUMN saldo_informado TEXT NULL;"
                        + "ALTER TABLE contrato_financiamento ADD COLUMN saldo_informado_em TEXT NULL;";
        cmd.ExecuteNonQuery();
    }
}

/// <summary>
/// v93 — "Transferências recebidas" vira "Recebimentos de terceiros".
///
/// Idempotente: `AND nome = @antigo` move só quem ainda está no nome antigo; numa base sem a
/// linha, nada casa e a migração é no-op. Não toca linhas com outro `codigo`, nem um nome que
/// o usuário já tenha trocado.
/// </summary>
public sealed class M093_RecebimentosDeTerceiros : IMigration
{
    public const string Codigo = "V2-14-03";
    public const string NomeAntigo = "Transferências recebidas";
    public const string NomeNovo = "Recebimentos de terceiros";

    public int Version => 93;
    public string Name => "recebimentos-de-terceiros";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The name match is exact under SQLite's default BINARY collation, so a name that differs
        // only in case or accent stays untouched.
        cmd.CommandText = "UPDATE categoria SET nome=@novo WHERE codigo=@codigo AND nome=@antigo;";
        cmd.Parameters.AddWithValue("@novo", NomeNovo);
        cmd.Parameters.AddWithValue("@codigo", Codigo);
        cmd.Parameters.AddWithValue("@antigo", NomeAntigo);
        cmd.ExecuteNonQuery();
    }
}

/// <summary>v94 — A operação pode ser marcada como não day trade (v1.61.0).</summary>
public sealed class M094_OperacaoNaoDayTrade : IMigration
{
    public int Version => 94;
    public string Name => "operacao-nao-day-trade";

    // O flag nasce em 0 para toda operação que já existe.
    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // SQLite accepts ADD COLUMN NOT NULL only with a non-null DEFAULT, which is what fills the
        // existing rows.
        cmd.CommandText = "ALTER TABLE operacao ADD COLUMN nao_day_trade INTEGER NOT NULL DEFAULT 0;";
        cmd.ExecuteNonQuery();
    }
}

/// <summary>v95 — A Atualização geral lembra quando rodou (REV-B8, v1.63.0).</summary>
public sealed class M095_AtualizacaoGeral : IMigration
{
    public int Version => 95;
    public string Name => "atualizacao-geral";

    // Tabela de uma linha só (`CHECK (id = 1)`): quando a última passada terminou e o que ela fez.
    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Writers must always target id 1, by upsert or by update; an insert with any other id
        // fails the CHECK.
        cmd.CommandText = """

            CREATE TABLE IF NOT EXISTS atualizacao_geral (
                id           INTEGER PRIMARY KEY CHECK (id = 1),   -- uma linha só: o carimbo
                terminou_em  TEXT NOT NULL,                        -- QUANDO a última passada terminou (ISO-8601, com fuso)
                resumo       TEXT NOT NULL                         -- o que ela fez, em uma linha (o mesmo texto do cartão do Cockpit)
            );
            """;
        cmd.ExecuteNonQuery();
    }
}

/// <summary>v96 — A conta guarda a vida inteira: cada arquivamento e cada volta (v1.74.0).</summary>
public sealed class M096_VidasDaConta : IMigration
{
    public int Version => 96;
    public string Name => "vidas-da-conta";

    // Uma linha por vida: arquivada_em obrigatório, reativada_em NULL enquanto segue arquivada.
    // Dias no eixo local AAAA-MM-DD; só existe enquanto a conta existir (CASCADE).
    //
    // O backfill abre uma vida para cada conta JÁ arquivada, a partir da data de arquivamento
    // existente, e não repete uma vida aberta: idempotente.
    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The backfill takes only inactive accounts with an archive date of at least 10
        // characters. substr keeps the 'AAAA-MM-DD' prefix of a longer timestamp, and the length
        // guard keeps a short value from becoming a partial day. The NOT EXISTS skips any account
        // that already has an open life, so a second run inserts nothing.
        cmd.CommandText = """

            CREATE TABLE IF NOT EXISTS conta_vida (
                id            INTEGER PRIMARY KEY AUTOINCREMENT,
                conta_id      INTEGER NOT NULL REFERENCES conta(id) ON DELETE CASCADE,   -- o histórico é DA conta: só existe enquanto ela existir
                arquivada_em  TEXT NOT NULL,                                             -- o dia (local, AAAA-MM-DD) em que ela foi arquivada
                reativada_em  TEXT NULL,                                                 -- o dia em que voltou; NULL = segue arquivada
                criado_em     TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_conta_vida_conta ON conta_vida(conta_id);

            INSERT INTO conta_vida(conta_id, arquivada_em, reativada_em, criado_em)
            SELECT c.id, substr(c.arquivada_em, 1, 10), NULL, strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
              FROM conta c
             WHERE c.ativa = 0 AND c.arquivada_em IS NOT NULL AND length(c.arquivada_em) >= 10
               AND NOT EXISTS (SELECT 1 FROM conta_vida v WHERE v.conta_id = c.id AND v.reativada_em IS NULL);
            """;
        cmd.ExecuteNonQuery();
    }
}

/// <summary>
/// v97 — A classe que o ativo TINHA antes de um evento mudar o que ele é: a classe guardada
/// vale até o dia `ate`; a partir dele vale a classe seguinte.
/// </summary>
public sealed class M097_ClasseAnteriorDoAtivo : IMigration
{
    public int Version => 97;
    public string Name => "classe-anterior-do-ativo";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // UNIQUE (ativo_id, ate) allows at most one class change per asset per day. The CHECK
        // limits the stored class to the four listed values.
        cmd.CommandText = """

            CREATE TABLE IF NOT EXISTS ativo_classe_anterior (
                id         INTEGER PRIMARY KEY AUTOINCREMENT,
                ativo_id   INTEGER NOT NULL REFERENCES ativo(id) ON DELETE CASCADE,   -- a história da classe é DO ativo
                classe     TEXT NOT NULL CHECK (classe IN ('acao','fii','etf','bdr')), -- a classe que valia ANTES do evento
                ate        TEXT NOT NULL,                                              -- o dia do evento (AAAA-MM-DD): a partir dele vale a classe seguinte
                criado_em  TEXT NOT NULL,
                UNIQUE (ativo_id, ate)
            );
            CREATE INDEX IF NOT EXISTS ix_ativo_classe_anterior_ativo ON ativo_classe_anterior(ativo_id);
            """;
        cmd.ExecuteNonQuery();
    }
}

/// <summary>
/// v98 — AS PARTES DO LANÇAMENTO: um lançamento dividido em partes de categorias diferentes.
///
/// Cada parte tem ordem (1..n), valor assinado na mesma convenção de `lancamento.valor`,
/// `categoria_id` obrigatório e a `tag_id` própria. A view `lancamento_por_parte` mostra o
/// lançamento sem partes como UMA linha, com o valor dele, e o lançamento com partes como N
/// linhas — cada uma com o valor, a categoria e a tag da parte, e o resto do pai compartilhado.
/// </summary>
public sealed class M098_PartesDoLancamento : IMigration
{
    public int Version => 98;
    public string Name => "partes-do-lancamento";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Since p.valor is NOT NULL, COALESCE falls back to l.valor only when the LEFT JOIN found
        // no part. Category uses p.id for the same test. An entry of -100 split into -60 and -40
        // shows as two rows, so summing the view gives -100 only when the parts add up to it,
        // which this schema does not require. The parent's own tag is not exposed; parte_tag_id is
        // NULL on an unsplit entry.
        cmd.CommandText = """

            CREATE TABLE IF NOT EXISTS lancamento_parte (
                id            INTEGER PRIMARY KEY AUTOINCREMENT,
                lancamento_id INTEGER NOT NULL REFERENCES lancamento(id) ON DELETE CASCADE,   -- as partes são DO lançamento: caem com ele
                ordem         INTEGER NOT NULL,                                               -- 1, 2, 3… (a ordem em que o usuário as escreveu)
                valor         TEXT NOT NULL,                                                  -- ASSINADO, com o sinal do lançamento
                categoria_id  INTEGER NOT NULL REFERENCES categoria(id) ON DELETE RESTRICT,   -- dividir é dizer a categoria de cada parte
                tag_id        INTEGER REFERENCES tag(id) ON DELETE RESTRICT,                  -- a etiqueta da parte (opcional)
                criado_em     TEXT NOT NULL,
                UNIQUE (lancamento_id, ordem)
            );
            CREATE INDEX IF NOT EXISTS ix_lancamento_parte_categoria ON lancamento_parte(categoria_id);
            CREATE INDEX IF NOT EXISTS ix_lancamento_parte_tag ON lancamento_parte(tag_id);

            CREATE VIEW IF NOT EXISTS lancamento_por_parte AS
            SELECT l.id               AS id,
                   l.conta_id         AS conta_id,
                   l.data             AS data,
                   COALESCE(p.valor, l.valor) AS valor,
                   CASE WHEN p.id IS NULL THEN l.categoria_id ELSE p.categoria_id END AS categoria_id,
                   l.descricao        AS descricao,
                   l.transferencia_id AS transferencia_id,
                   l.origem_id        AS origem_id,
                   l.criado_em        AS criado_em,
                   l.id_externo       AS id_externo,
                   l.observacao       AS observacao,
                   l.conciliado       AS conciliado,
                   l.anexo_id         AS anexo_id,
                   l.bem_id           AS bem_id,
                   l.parcela_id       AS parcela_id,
                   l.beneficiario_id  AS beneficiario_id,
                   l.compra_parcelada_id AS compra_parcelada_id,
                   l.ir_retido        AS ir_retido,
                   l.inss_retido      AS inss_retido,
                   l.fonte_pagadora   AS fonte_pagadora,
                   p.id               AS parte_id,
                   p.ordem            AS parte_ordem,
                   p.tag_id           AS parte_tag_id
              FROM lancamento l
              LEFT JOIN lancamento_parte p ON p.lancamento_id = l.id;
            """;
        cmd.ExecuteNonQuery();
    }
}

/// <summary>
/// v99 — CORREÇÃO DO FINANCIAMENTO (v1.100.0): o contrato guarda o índice de correção e até
/// quando ela vale.
/// </summary>
public sealed class M099_CorrecaoDoFinanciamento : IMigration
{
    public int Version => 99;
    public string Name => "correcao-do-financiamento";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "ALTER TABLE contrato_financiamento ADD COLUMN indice_correcao TEXT NULL;"
                        + "ALTER TABLE contrato_financiamento ADD COLUMN correcao_ate TEXT NULL;";
        cmd.ExecuteNonQuery();
    }
}

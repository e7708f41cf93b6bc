using System.Data;
using System.Globalization;
using Dapper;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>v100 — grava o pagamento do DARF: quando, multa, juros e o lançamento-pai; o previsto passa a apontar o seu DARF (v1.101.0).</summary>
public sealed class M100_PagamentoDoDarf : IMigration
{
    public int Version => 100;
    public string Name => "pagamento-do-darf";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // SQLite lets ADD COLUMN carry REFERENCES only with a NULL default, as here. Deleting the
        // payment entry keeps the DARF and clears lancamento_id, while deleting a DARF also
        // deletes the previsto rows that point to it.
        cmd.CommandText = "ALTER TABLE darf ADD COLUMN data_pagamento TEXT NULL;"
                        + "ALTER TABLE darf ADD COLUMN multa_paga TEXT NULL;"
                        + "ALTER TABLE darf ADD COLUMN juros_pagos TEXT NULL;"
                        + "ALTER TABLE darf ADD COLUMN lancamento_id INTEGER NULL REFERENCES lancamento(id) ON DELETE SET NULL;"
                        + "ALTER TABLE previsto ADD COLUMN darf_id INTEGER NULL REFERENCES darf(id) ON DELETE CASCADE;"
                        + "CREATE INDEX IF NOT EXISTS ix_previsto_darf ON previsto(darf_id);";
        cmd.ExecuteNonQuery();
    }
}

/// <summary>
/// v101 — O DARF ABAIXO DO MÍNIMO SOMA: o DARF guarda o acumulado e em qual DARF ele foi
/// somado. A migração recalcula a situação de todos os DARFs já gravados e acerta o previsto
/// pendente de cada um: apaga o de quem não está mais a recolher, atualiza ou cria o de quem está.
/// </summary>
public sealed class M101_DarfAbaixoDoMinimoSoma : IMigration
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public int Version => 101;

    public string Name => "darf-abaixo-do-minimo-soma";

    public void Up(SqliteConnection conn)
    {
        // somado_em points to another row of darf, and it is cleared when the DARF it was added
        // into is deleted.
        conn.Execute(
            "ALTER TABLE darf ADD COLUMN acumulado TEXT NULL;" +
            "ALTER TABLE darf ADD COLUMN somado_em INTEGER NULL REFERENCES darf(id) ON DELETE SET NULL;");
        // Valor must be text that parses with invariant culture; a value that fails to parse
        // throws and stops the migration after the columns were already added. Status 'pago' and
        // 'pago_parcial' both count as paid.
        var linhas = conn.Query<(long Id, string Codigo, long? PessoaId, string Competencia, string Valor, string Status)>(
                "SELECT id, codigo, pessoa_id, competencia, valor, status FROM darf")
            .Select(r => new AcumuloDoPisoDoDarf.Linha(r.Id, r.Codigo, r.PessoaId, r.Competencia,
                decimal.Parse(r.Valor, Inv),
                r.Status is "pago" or "pago_parcial", null))
            .ToList();
        // An empty darf table stops here, leaving previsto untouched.
        if (linhas.Count == 0) return;
        // This is null when no category has this code, and the INSERT below then writes NULL into
        // categoria_id.
        var categoria = conn.QuerySingleOrDefault<long?>("SELECT id FROM categoria WHERE codigo='V2-10-01-01'");
        var situacoes = AcumuloDoPisoDoDarf.Calcular(linhas);
        // One round-trip ("o") UTC timestamp is shared by every previsto created in this run.
        var agora = DateTimeOffset.UtcNow.ToString("o", Inv);
        foreach (var s in situacoes)
        {
            conn.Execute("UPDATE darf SET status=@Status, acumulado=@acumulado, somado_em=@SomadoEm WHERE id=@Id",
                new { s.Status, acumulado = s.Acumulado?.ToString(Inv), s.SomadoEm, s.Id });
            var linha = linhas.Single(l => l.Id == s.Id);
            // Only a previsto not yet settled (baixado_lancamento_id NULL) is touched; a settled
            // one is never updated or deleted. QuerySingleOrDefault throws if a DARF has more than
            // one pending previsto.
            var previstoPendente = conn.QuerySingleOrDefault<long?>(
                "SELECT id FROM previsto WHERE darf_id=@Id AND baixado_lancamento_id IS NULL", new { s.Id });
            // A DARF that is no longer 'a_recolher' loses its pending previsto and gets no new
            // one.
            if (s.Status != "a_recolher")
            {
                if (previstoPendente is { } pid)
                    conn.Execute("DELETE FROM previsto WHERE id=@a", new { a = pid });
                continue;
            }
            // The payable amount is stored negative and includes what was accumulated into it; for
            // example, valor 8.50 with acumulado 5.00 gives "-13.50". A null acumulado counts as
            // 0.
            var valor = (-(linha.Valor + s.Acumulado.GetValueOrDefault())).ToString(Inv);
            if (previstoPendente is { } antigo)
            {
                conn.Execute("UPDATE previsto SET valor=@valor WHERE id=@existente",
                    new { valor, existente = antigo });
            }
            else
            {
                // The previsto is built from the DARF row itself, so it is due on the DARF's
                // vencimento and has no account.
                conn.Execute(
                    "INSERT INTO previsto(tipo, conta_id, categoria_id, data, valor, descricao, darf_id, criado_em) " +
                    "SELECT 'pagar', NULL, @categoria, vencimento, @valor, " +
                    "'DARF ' || codigo || ' · competência ' || competencia, id, @agora FROM darf WHERE id=@Id",
                    new { categoria, valor, agora, s.Id });
            }
        }
    }
}

/// <summary>
/// v102 — O AVISO DE PROVENTO ganha tabela própria (v1.106.0): cada aviso entregue à CVM é
/// guardado com o `protocolo` como chave, a companhia pelo `cnpj_digitos`, o dia da entrega,
/// o link do documento e o carimbo de quando foi recebido.
/// </summary>
public sealed class M102_AvisoDeProvento : IMigration
{
    public int Version => 102;

    public string Name => "aviso-de-provento";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Protocolo is the key, so receiving the same notice again conflicts instead of adding a
        // row. The index serves lookups per company ordered by delivery day.
        cmd.CommandText =
            "CREATE TABLE IF NOT EXISTS aviso_provento (" +
            "  protocolo TEXT PRIMARY KEY," +
            "  versao INTEGER NOT NULL," +
            "  cnpj_digitos TEXT NOT NULL," +
            "  companhia TEXT NOT NULL," +
            "  categoria TEXT NOT NULL," +
            "  assunto TEXT NULL," +
            "  data_referencia TEXT NULL," +
            "  data_entrega TEXT NOT NULL," +
            "  link TEXT NOT NULL," +
            "  recebido_em TEXT NOT NULL" +
            ");" +
            "CREATE INDEX IF NOT EXISTS ix_aviso_provento_cnpj ON aviso_provento(cnpj_digitos, data_entrega);";
        cmd.ExecuteNonQuery();
    }
}

/// <summary>v103 — O ajuste decidido no DARF a recolher passa a valer mesmo quando a estrutura do período muda (v1.110.0).</summary>
public sealed class M103_DarfAjustadoAMao : IMigration
{
    public int Version => 103;
    public string Name => "darf-ajustado-a-mao";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "ALTER TABLE darf ADD COLUMN valor_ajustado TEXT NULL;ALTER TABLE darf ADD COLUMN ajustado_em TEXT NULL;";
        cmd.ExecuteNonQuery();
    }
}

/// <summary>v104 — A qualificação fiscal do dependente passa a ter lugar próprio, no vínculo de dependência.</summary>
public sealed class M104_DependenciaFiscalPorAno : IMigration
{
    public int Version => 104;
    public string Name => "dependencia-fiscal-por-ano";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // O vínculo ganha o seu próprio lugar para a qualificação. Valor da coluna:
        // 1 = fiscal, 0 = patrocínio. O DEFAULT 1 vale para vínculo que nunca passou
        // pela pergunta.
        cmd.CommandText =
            "ALTER TABLE vinculo_dependencia ADD COLUMN fiscal INTEGER NOT NULL DEFAULT 1 CHECK (fiscal IN (0,1));" +
            // Bootstrap: o vínculo já cadastrado herda o que a pessoa dizia antes em
            // `pessoa.dependente_irpf`; NULL do campo antigo cai para 1 (fiscal).
            "UPDATE vinculo_dependencia SET fiscal = COALESCE((SELECT p.dependente_irpf FROM pessoa p WHERE p.id = vinculo_dependencia.dependente_id), 1);";
        cmd.ExecuteNonQuery();
    }
}

/// <summary>v105 — O ajuste da declaração anual passa a ser guardado por titular e por ano: um valor por ano, campo e pessoa.</summary>
public sealed class M105_AjusteDaaPorTitular : IMigration
{
    public int Version => 105;
    public string Name => "ajuste-daa-por-titular";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Without IF NOT EXISTS, this fails if the table is already there. The key allows one
        // value per year, field and person, so writers must upsert on it.
        cmd.CommandText = """

            CREATE TABLE ajuste_daa_titular (
                ano       INTEGER NOT NULL,
                campo     TEXT    NOT NULL,
                pessoa_id INTEGER NOT NULL REFERENCES pessoa(id) ON DELETE CASCADE,
                valor     TEXT    NOT NULL,                  -- dinheiro/contagem como texto (a régua da casa)
                criado_em TEXT    NOT NULL,
                PRIMARY KEY (ano, campo, pessoa_id)
            );
            """;
        cmd.ExecuteNonQuery();
    }
}

/// <summary>
/// v106 — O produto da aplicação (`cri`/`cra`) passa a ser guardado no DADO, não deduzido pelo
/// nome. Só vale com `classe='rf'` E `tipo='outro'`; aplicação com `produto` nulo segue sendo
/// renda fixa sem produto nomeado.
/// </summary>
public sealed class M106_ProdutoDaAplicacao : IMigration
{
    public int Version => 106;
    public string Name => "produto-da-aplicacao";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // ADD COLUMN do SQLite: nulo, sem DEFAULT. Depois, o UPDATE pelo NOME classifica as
        // aplicações já lançadas cujo nome começa com "CRI" ou "CRA"; as demais seguem sem produto.
        cmd.CommandText =
            "ALTER TABLE aplicacao_financeira ADD COLUMN produto TEXT NULL;" +
            "UPDATE aplicacao_financeira SET produto='cri' WHERE classe='rf' AND tipo='outro' " +
            "AND (upper(trim(nome)) LIKE 'CRI -%' OR upper(trim(nome)) LIKE 'CRI %');" +
            "UPDATE aplicacao_financeira SET produto='cra' WHERE classe='rf' AND tipo='outro' " +
            "AND (upper(trim(nome)) LIKE 'CRA -%' OR upper(trim(nome)) LIKE 'CRA %');";
        cmd.ExecuteNonQuery();
    }
}

/// <summary>
/// v107 — O bem guarda se financia a independência: `financia_independencia` 1 = sim, 0 = não,
/// NULL = não respondido.
/// </summary>
public sealed class M107_BemFinanciaIndependencia : IMigration
{
    public int Version => 107;
    public string Name => "bem-financia-independencia";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "ALTER TABLE bem ADD COLUMN financia_independencia INTEGER NULL CHECK (financia_independencia IS NULL OR financia_independencia IN (0,1));";
        cmd.ExecuteNonQuery();
    }
}

/// <summary>
/// v108 — A DESPESA REGISTRA O PARA-QUEM: o lançamento ganha `para_quem_id`, e a view
/// `lancamento_por_parte` é recriada para expô-lo.
/// </summary>
public sealed class M108_ParaQuemFoiADespesa : IMigration
{
    public int Version => 108;
    public string Name => "para-quem-foi-a-despesa";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // SQLite cannot alter a view, so it is dropped and recreated with the M098 columns plus
        // para_quem_id at the end. Any later column on the view needs the same drop and recreate.
        cmd.CommandText = """

            ALTER TABLE lancamento ADD COLUMN para_quem_id INTEGER NULL REFERENCES pessoa(id) ON DELETE SET NULL;
            DROP VIEW IF EXISTS lancamento_por_parte;
            CREATE VIEW lancamento_por_parte AS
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
                   p.tag_id           AS parte_tag_id,
                   l.para_quem_id     AS para_quem_id
              FROM lancamento l
              LEFT JOIN lancamento_parte p ON p.lancamento_id = l.id;
            """;
        cmd.ExecuteNonQuery();
    }
}

/// <summary>v109 — A conta ganha o país (`conta.pais`).</summary>
public sealed class M109_PaisDaConta : IMigration
{
    public int Version => 109;
    public string Name => "pais-da-conta";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "ALTER TABLE conta ADD COLUMN pais TEXT NULL;";
        cmd.ExecuteNonQuery();
    }
}

/// <summary>v110 — Os rótulos públicos das chaves (REV-B3, v1.115.0).</summary>
public sealed class M110_RotulosPublicos : IMigration
{
    public int Version => 110;
    public string Name => "rotulos-publicos";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The pair is the key: one rotulo may repeat across chaves, but never twice for the same
        // chave.
        cmd.CommandText = "CREATE TABLE IF NOT EXISTS rotulo_publico (chave TEXT NOT NULL, rotulo TEXT NOT NULL, PRIMARY KEY (chave, rotulo));";
        cmd.ExecuteNonQuery();
    }
}

/// <summary>v111 — O provento anunciado e o compromisso que ele gera no previsto (v1.118.6).</summary>
public sealed class M111_ProventoAnunciado : IMigration
{
    public int Version => 111;
    public string Name => "provento-anunciado";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // One notice may list several ISINs and installments, hence the three-column key. Deleting
        // the previsto keeps the compromisso row with its chave and a NULL previsto_id, while
        // deleting the asset removes the row.
        cmd.CommandText = """

            CREATE TABLE IF NOT EXISTS provento_anunciado (
                protocolo      TEXT NOT NULL,
                cnpj_digitos   TEXT NOT NULL,
                isin           TEXT NOT NULL,
                parcela        INTEGER NOT NULL,
                valor_unidade  TEXT NOT NULL,
                data_com       TEXT,
                data_pagamento TEXT,
                PRIMARY KEY (protocolo, isin, parcela)
            );
            CREATE TABLE IF NOT EXISTS provento_compromisso (
                chave       TEXT NOT NULL PRIMARY KEY,
                previsto_id INTEGER REFERENCES previsto(id) ON DELETE SET NULL,
                ativo_id    INTEGER NOT NULL REFERENCES ativo(id) ON DELETE CASCADE,
                criado_em   TEXT NOT NULL
            );
            """;
        cmd.ExecuteNonQuery();
    }
}

/// <summary>v112 — A operação de cripto ganha a pessoa a quem pertence (REV-B4, v1.117.0).</summary>
public sealed class M112_CriptoOperacaoGanhaPessoa : IMigration
{
    public int Version => 112;
    public string Name => "cripto-operacao-ganha-pessoa";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Existing operations get a NULL pessoa_id. While foreign keys are enforced, RESTRICT
        // blocks deleting a pessoa that still has crypto operations.
        cmd.CommandText = "ALTER TABLE cripto_operacao ADD COLUMN pessoa_id INTEGER NULL REFERENCES pessoa(id) ON DELETE RESTRICT;CREATE INDEX IF NOT EXISTS ix_cripto_operacao_pessoa ON cripto_operacao(pessoa_id);";
        cmd.ExecuteNonQuery();
    }
}

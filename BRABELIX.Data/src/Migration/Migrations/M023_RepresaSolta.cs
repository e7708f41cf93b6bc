namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M023 — SOLTA A REPRESA ANTES DO Q16: (a) o DARF guarda o VALOR PAGO de fato e o status do IMPOSTO quita
/// a OBRIGAÇÃO; (b) a Previdência PRIVADA aparece como TIPO DISTINTO, para a PGBL não ser apurada como VGBL;
/// (c) o ramo NÃO-CONSUMO da raiz tem UMA NATUREZA PRÓPRIA, sem ir a bandeira largar a árvore.
/// </summary>
public sealed class M023_RepresaSolta : IMigration
{
    public int Version => 23;
    public string Name => "represa-solta-darf-previdencia-natureza";

    /// <summary>
    /// The rebuilds below drop tables that other rows reference. With foreign keys enforced,
    /// SQLite's DROP TABLE runs an implicit delete that would fire those ON DELETE actions or fail
    /// on RESTRICT.
    /// </summary>
    public bool PrecisaFkDesligada => true;

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        DarfComValorPago(conn);
        Previdencia(conn);
        NaturezaDoRamoNc(conn);
    }

    // ── (a) o DARF passa a guardar quanto foi PAGO de fato ──────────
    // O M13 já registrava o IMPOSTO como pago — mas o status SOZINHO não diz SE o pagamento bastou.
    private static void DarfComValorPago(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        // Only the listed columns are copied. valor_pago is filled from valor for rows already
        // marked paid and starts NULL for the others.
        ReconstrutorDeTabela.Reconstruir(conn, "darf", """
            CREATE TABLE darf_nova (
                id          INTEGER PRIMARY KEY AUTOINCREMENT,
                codigo      TEXT NOT NULL,
                competencia TEXT NOT NULL,
                valor       TEXT NOT NULL,
                vencimento  TEXT NOT NULL,
                -- ✅ `pago_parcial` — o estado que o M13 chama de `a_complementar` e que não cabia aqui.
                status      TEXT NOT NULL CHECK (status IN ('a_recolher','abaixo_minimo','pago','pago_parcial')),
                -- 🔴 O QUE FALTAVA: a tabela sabia SE foi pago e não sabia QUANTO.
                valor_pago  TEXT,
                criado_em   TEXT NOT NULL,
                -- §0.5, o `sse`: «pago»/«pago_parcial» sem valor e valor sem pagamento são ambos ficção.
                CHECK ((status IN ('pago','pago_parcial')) = (valor_pago IS NOT NULL))
            );
            """, "darf_nova", new[] { "id", "codigo", "competencia", "valor", "vencimento", "status", "valor_pago", "criado_em" },
            new List<string> { "id", "codigo", "competencia", "valor", "vencimento", "status",
                               "CASE WHEN status = 'pago' THEN valor END", "criado_em" });

        using var pre = conn.CreateCommand();
        pre.CommandText = "UPDATE darf SET valor_pago = valor WHERE status = 'pago' AND valor_pago IS NULL;";
        pre.ExecuteNonQuery();
    }

    // ── (b) a Previdência PRIVADA aparece como TIPO DISTINTO ────────
    // O V1 vivido juntava `fundo + previdência` num bucket só e a PGBL ia para RV como se fosse VGBL —
    // fisca.py:235-297 tributa a PGBL no TOTAL e a VGBL só no RENDIMENTO, e o imposto que erra não é
    // divergência, é base errada (A-23 #5).
    // ⚠️ O EIXO JÁ ERA O CERTO: o que estava faltando era o VALOR, e ele entra aqui.
    private static void Previdencia(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        // plano and regime_tributario are not copied, so every carried row gets NULL in both. The
        // two table CHECKs accept that only when classe is not 'previdencia'.
        ReconstrutorDeTabela.Reconstruir(conn, "aplicacao_financeira", """
            CREATE TABLE aplicacao_financeira_nova (
                id              INTEGER PRIMARY KEY AUTOINCREMENT,
                -- ✅ 'previdencia' — o eixo já era o certo (a A-24 mediu); faltava o valor.
                classe          TEXT NOT NULL CHECK (classe IN ('rf','fundo','previdencia')),
                tipo            TEXT NOT NULL CHECK (tipo IN ('cdb','lci','lca','tesouro','rdb','fundo_aberto','outro')),
                nome            TEXT NOT NULL,
                indexador       TEXT CHECK (indexador IN ('pre','pos_cdi','ipca','selic','outro')),
                taxa_contratada TEXT,
                prazo_fiscal    TEXT CHECK (prazo_fiscal IN ('curto','longo')),
                -- 🔴 OS DOIS QUE DECIDEM O IMPOSTO, e os planos são OPOSTOS: o PGBL tributa O TOTAL no resgate,
                --    o VGBL só O RENDIMENTO. Apurar um como o outro erra a BASE INTEIRA.
                plano             TEXT CHECK (plano IN ('pgbl','vgbl')),
                regime_tributario TEXT CHECK (regime_tributario IN ('progressivo','regressivo')),
                data_aplicacao  TEXT NOT NULL,
                data_vencimento TEXT,
                valor_aplicado  TEXT NOT NULL,
                conta_id        INTEGER REFERENCES conta(id) ON DELETE RESTRICT,
                ativa           INTEGER NOT NULL DEFAULT 1,
                origem_id       INTEGER REFERENCES origem_import(id) ON DELETE RESTRICT,
                criado_em       TEXT NOT NULL,
                -- 🔑 EXIGIDOS SÓ DA PREVIDÊNCIA: um CDB não tem plano nem regime, e obrigá-lo a ter
                --    inventaria classificação. E a previdência SEM eles seria imposto adivinhado.
                CHECK ((classe = 'previdencia') = (plano IS NOT NULL)),
                CHECK ((classe = 'previdencia') = (regime_tributario IS NOT NULL))
            );
            """, "aplicacao_financeira_nova",
            new[] { "id", "classe", "tipo", "nome", "indexador", "taxa_contratada", "prazo_fiscal",
                    "data_aplicacao", "data_vencimento", "valor_aplicado", "conta_id", "ativa", "origem_id",
                    "criado_em" });
    }

    // ── (c) a NATUREZA do Transferências In|Out sai da BANDEIRA ─────
    // O ramo é a árvore Quicken 1:1 (§16.7, §3 #10); até aqui ele só existia pela bandeira `nao_consumo`,
    // e sem natureza própria só podia morar na despesa. Com a natureza, mora no ramo.
    //
    // ⚠️ A BANDEIRA FICA. 22 lugares a leem e nenhum precisava mudar.
    private static void NaturezaDoRamoNc(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        var colunas = new List<string>();
        using (var c = conn.CreateCommand())
        {
            c.CommandText = "SELECT name FROM pragma_table_info('categoria');";
            using var r = c.ExecuteReader();
            while (r.Read()) colunas.Add(r.GetString(0));
        }

        // Each name is mapped before Reconstruir is called, so an unknown column throws while the
        // old table is still intact. The definitions carry no CHECK; those are added at table
        // level below, and any existing row outside them makes the copy fail.
        var definicoes = string.Join(",\n    ", colunas.Select(DefinicaoDaColuna));

        // 🔑 O mesmo passo que cria a natureza é o que a PREENCHE a partir da bandeira
        // (`CASE WHEN nao_consumo = 1`) — um ramo NC escrito por importador antigo nasce coerente de uma vez.
        // ⚠️ A CHECK de coerência (`natureza='nao_consumo' sse nao_consumo=1`) é o que pega o resto.
        ReconstrutorDeTabela.Reconstruir(conn, "categoria", $"""
            CREATE TABLE categoria_nova (
                {definicoes},
                -- ✅ A NATUREZA PRÓPRIA, que a M019 declarou impossível e a U29 destravou.
                CHECK (natureza IN ('receita','despesa','nao_consumo')),
                CHECK (essencial IN (0,1)),
                CHECK (nao_consumo IN (0,1)),
                -- 🔑 A COERÊNCIA ENTRE AS DUAS: a bandeira continua (22 lugares a leem), e agora ela NÃO PODE
                --    divergir da natureza. É o que impede as duas verdades de se separarem em silêncio.
                CHECK ((natureza = 'nao_consumo') = (nao_consumo = 1))
            );
            """, "categoria_nova", colunas,
            colunas.Select(c => c == "natureza"
                ? "CASE WHEN nao_consumo = 1 THEN 'nao_consumo' ELSE natureza END" : c).ToList());
    }

    // 🔴 As definições REPETEM as da M006 e das migrações seguintes: uma coluna desconhecida lança, em vez
    // de se perder em silêncio na reconstrução.
    private static string DefinicaoDaColuna(string nome) => nome switch
    {
        "id" => "id INTEGER PRIMARY KEY AUTOINCREMENT",
        "nome" => "nome TEXT NOT NULL",
        "pai_id" => "pai_id INTEGER REFERENCES categoria(id) ON DELETE RESTRICT",
        "natureza" => "natureza TEXT NOT NULL",
        "ativa" => "ativa INTEGER NOT NULL DEFAULT 1",
        "criado_em" => "criado_em TEXT NOT NULL",
        "codigo" => "codigo TEXT",
        "grupo" => "grupo TEXT",
        "peso_ipca" => "peso_ipca TEXT",
        "essencial" => "essencial INTEGER NOT NULL DEFAULT 0",
        "nao_consumo" => "nao_consumo INTEGER NOT NULL DEFAULT 0",
        "vigencia_inicio" => "vigencia_inicio TEXT",
        "vigencia_fim" => "vigencia_fim TEXT",
        "tratamento" => "tratamento TEXT",
        _ => throw new InvalidOperationException(
            $"A coluna '{nome}' da tabela `categoria` não tem definição nesta migração. Reconstruir sem "
            + "conhecê-la a perderia em silêncio — acrescente-a aqui."),
    };
}

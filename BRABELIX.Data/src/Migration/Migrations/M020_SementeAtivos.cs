using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M020 — <b>Catálogo local de ativos (FCA da CVM).</b>
///
/// Cria <c>catalogo_ativo</c> (um papel por ticker: classe do app, tipo, segmento, setor, nome,
/// CNPJ, país, fonte e vigência) e <c>catalogo_ativo_fonte</c> (como cada fonte de cotação chama
/// o mesmo papel), e semeia ambas a partir do CSV embarcado, extraído dos Dados Abertos da CVM.
/// Cada ticker semeado ganha também o identificador do Yahoo, com o sufixo da B3.
/// </summary>
public sealed class M020_SementeAtivos : IMigration
{
    public int Version => 20;
    public string Name => "catalogo-local-de-ativos-cvm";

    /// <summary>Recurso embarcado com a semente do catálogo.</summary>
    public const string Recurso = "BRABELIX.Data.Semente.ativos_semente.csv";

    /// <summary>Data da extração da semente; vira a <c>vigencia_inicio</c> de cada linha.</summary>
    public const string Extracao = "2026-08-01";

    /// <summary>Sufixo com que o Yahoo identifica os papéis da B3.</summary>
    public const string SufixoYahooB3 = ".SA";

    public void Up(SqliteConnection conn)
    {
        // This block only has CREATE IF NOT EXISTS, so no probe is needed. A rerun skips the DDL
        // and repeats the seed, whose duplicate inserts the primary keys ignore.
        using (var ddl = conn.CreateCommand())
        {
            ddl.CommandText = @"
CREATE TABLE IF NOT EXISTS catalogo_ativo (
    ticker          TEXT PRIMARY KEY,
    -- a classe do APP (a mesma da M004): é ela que governa a regra fiscal
    classe          TEXT NOT NULL CHECK (classe IN ('acao','fii','etf','bdr')),
    -- 🔑 TRÊS EIXOS, TRÊS CAMPOS. Concatenar faria o painel agrupar ETF com «elétrico».
    tipo            TEXT NOT NULL,
    segmento        TEXT,
    setor           TEXT,
    nome            TEXT NOT NULL,
    cnpj            TEXT,
    -- ⚠️ O RECORTE FICA NO DADO: 'BR' é o que esta semente cobre; exterior entra como LINHA, não redesenho.
    pais            TEXT NOT NULL DEFAULT 'BR',
    fonte           TEXT NOT NULL,
    vigencia_inicio TEXT NOT NULL,
    vigencia_fim    TEXT
);
CREATE INDEX IF NOT EXISTS ix_catalogo_ativo_nome  ON catalogo_ativo (nome);
CREATE INDEX IF NOT EXISTS ix_catalogo_ativo_setor ON catalogo_ativo (setor);

-- 🔑 COMO CADA FONTE CHAMA O MESMO PAPEL. O Yahoo diz `PETR4.SA`; a regra de nomenclatura vira
--    DADO, e a próxima fonte é uma LINHA — não um `if` escondido no meio do código de cotação.
CREATE TABLE IF NOT EXISTS catalogo_ativo_fonte (
    ticker        TEXT NOT NULL REFERENCES catalogo_ativo(ticker) ON DELETE RESTRICT,
    fonte         TEXT NOT NULL,
    identificador TEXT NOT NULL,
    PRIMARY KEY (ticker, fonte)
);
CREATE INDEX IF NOT EXISTS ix_catalogo_fonte_ident ON catalogo_ativo_fonte (identificador);";
            ddl.ExecuteNonQuery();
        }

        Semear(conn);
    }

    /// <summary>Lê o recurso e insere com INSERT OR IGNORE (o ticker é a chave).</summary>
    private static void Semear(SqliteConnection conn)
    {
        using var stream = typeof(M020_SementeAtivos).Assembly.GetManifestResourceStream(Recurso)
            ?? throw new InvalidOperationException(
                $"O catálogo '{Recurso}' não está embarcado no assembly. Ele é gerado por " +
                "`tools/gera_semente_ativos.py` dos Dados Abertos da CVM — sem ele a busca de ativo só encontraria " +
                "o que o próprio usuário já tivesse digitado, que é o contrário de catálogo.");

        using var sr = new StreamReader(stream, System.Text.Encoding.UTF8);

        sr.ReadLine(); // cabeçalho

        string? linha;
        while ((linha = sr.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(linha)) continue;
            // Separador ';'. Colunas: `ticker;classe;tipo;segmento;setor;nome;cnpj`
            var c = linha.Split(';');
            // Lines need seven fields. Extra fields are ignored, and lines with fewer are skipped
            // silently.
            if (c.Length < 7) continue;

            using (var ins = conn.CreateCommand())
            {
                ins.CommandText =
                    "INSERT OR IGNORE INTO catalogo_ativo(ticker,classe,tipo,segmento,setor,nome,cnpj,pais,fonte,vigencia_inicio) " +
                    "VALUES($t,$cl,$tp,$sg,$st,$nm,$cn,'BR','CVM/FCA',$vig);";
                // The ticker goes in exactly as read, so differences in case or spacing make
                // distinct keys. A classe outside the CHECK list makes OR IGNORE skip the row
                // without error.
                ins.Parameters.AddWithValue("$t", c[0]);
                ins.Parameters.AddWithValue("$cl", c[1]);
                ins.Parameters.AddWithValue("$tp", c[2]);
                // Blank optional fields become NULL rather than an empty string. tipo and nome are
                // kept as read even when blank.
                ins.Parameters.AddWithValue("$sg", string.IsNullOrWhiteSpace(c[3]) ? DBNull.Value : (object)c[3]);
                ins.Parameters.AddWithValue("$st", string.IsNullOrWhiteSpace(c[4]) ? DBNull.Value : (object)c[4]);
                ins.Parameters.AddWithValue("$nm", c[5]);
                ins.Parameters.AddWithValue("$cn", string.IsNullOrWhiteSpace(c[6]) ? DBNull.Value : (object)c[6]);
                // Every row gets the extraction constant rather than the run date, so all seeded
                // rows share one vigencia_inicio.
                ins.Parameters.AddWithValue("$vig", Extracao);
                ins.ExecuteNonQuery();
            }

            using (var fonte = conn.CreateCommand())
            {
                // This runs whether or not the catalog insert above was ignored. The (ticker,
                // fonte) key keeps the first 'yahoo' row on reruns.
                fonte.CommandText =
                    "INSERT OR IGNORE INTO catalogo_ativo_fonte(ticker,fonte,identificador) VALUES($t,'yahoo',$id);";
                fonte.Parameters.AddWithValue("$t", c[0]);
                // Example: ticker 'ABCD3' gets identificador 'ABCD3.SA'.
                fonte.Parameters.AddWithValue("$id", c[0] + SufixoYahooB3);
                fonte.ExecuteNonQuery();
            }
        }
    }
}

using Dapper;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// VENDA A DESCOBERTO E O RESULTADO QUE O ARQUIVO DA CORRETORA NÃO DÁ + JCP CONTROLADA
/// QUE NÃO VALE RENDA + O PRÊMIO DA QUOTA FIXA DE APOSTA · em UMA conversa, não três.
/// </summary>
public sealed class M238_PorCodigoVendaJcpControladaEApostas : IMigration
{
    public int Version => 238;
    public string Name => "por-codigo-venda-jcp-controlada-e-apostas";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        // Each column is added as nullable, and only when both the table exists and the column is
        // absent. The table name is placed into the SQL text directly, so only fixed literals may
        // be passed here.
        void Coluna(string tabela, string coluna, string tipo)
        {
            if (conn.ExecuteScalar<long>(
                "SELECT count(*) FROM sqlite_master WHERE type='table' AND name=@tabela", new { tabela }) == 0)
                return;                                          // a tabela ainda não nasceu nesta versão
            if (conn.ExecuteScalar<long>(
                $"SELECT count(*) FROM pragma_table_info('{tabela}') WHERE name=@coluna", new { coluna }) == 0)
                conn.Execute($"ALTER TABLE {tabela} ADD COLUMN {coluna} {tipo} NULL;");
        }

        Coluna("bem_por_codigo", "ativo_id",      "INTEGER");
        Coluna("bem_por_codigo", "data_prevista", "TEXT");    // o CALENDÁRIO que o extratodehoje enxergou
        Coluna("bem_por_codigo", "previsto_id",   "INTEGER");
        Coluna("bem_por_codigo", "classificacao", "TEXT");
        Coluna("bem_por_codigo", "regime",        "TEXT");
        // A SAÍDA NÃO É bem_por_codigo.erasado +
        // é a DATA EM QUE o CRÉDITO CASOU o débito e negativou a quantidade. A fonte de verdade
        // de «há quanto tempo a corretora sustenta isto» é esta coluna. NULL significa quer
        // «nenhum credito casou» quer «este extrator nao sabe dizer quando casou».
        Coluna("bem_por_codigo", "data_saida",    "TEXT");
        // Every call to Coluna is idempotent, so the order of these calls carries no meaning.
        Coluna("bem_por_codigo", "bem_id",        "INTEGER");
        Coluna("bem", "por_codigo_id", "INTEGER");

        // Without categoria.codigo the insert below could not match anything. Returning here also
        // skips nothing else, because every column above has already been handled.
        if (conn.ExecuteScalar<long>(
            "SELECT count(*) FROM pragma_table_info('categoria') WHERE name='codigo'") == 0)
            return;                                          // categoria ainda sem código nesta versão

        // O CÓDIGO CATEGORIZÁVEL DO PRÊMIO DE APOSTA — V2-16-01-06.
        // van003: «PRÊMIO LÍQUIDO DE APOSTA (QUOTA FIXA)», naturezaOrcamento R.
        // O código MORA no fato de renda (IrDeclaracao.GerarLinhas), que SOMENTE rodava na
        // Declaração-Anual. O líquido entra no orçamento SEM declaração.
        conn.Execute(@"
INSERT INTO categoria (nome, pai_id, natureza, ativa, criado_em, codigo, grupo, nao_consumo, natureza_orcamento, kakeibo, tratamento)
SELECT 'prêmio líquido de aposta (quota fixa)', irma.pai_id, irma.natureza, 1, datetime('now'), @novo, irma.grupo, irma.nao_consumo, irma.natureza_orcamento, irma.kakeibo, 'exclusiva_fonte'
FROM categoria irma WHERE irma.codigo = 'V2-16-01-03' AND NOT EXISTS (SELECT 1 FROM categoria WHERE codigo = @novo);", new { novo = CodigoPremioDeAposta });
    }

    /// <summary>O CÓDIGO-ÂNCORA dos rendimentos de aposta (van003).</summary>
    public const string CodigoPremioDeAposta = "V2-16-01-06";
}

using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>M151: a receita de aluguel de imóvel tem, além do imposto pago pelo locador (V2-01-01-03), a taxa cobrada pela
/// administradora do imóvel (V2-01-01-05).</summary>
/// <remarks>Uma folha e nada mais, com os atributos copiados de V2-01-01-03; categorias já no ar não são alteradas.</remarks>
public sealed class M151_TaxaDeAdministracaoDoAluguel : IMigration
{
    public int Version => 151;
    public string Name => "taxa-de-administracao-do-aluguel";

    public void Up(SqliteConnection conn)
    {
        if (conn.ExecuteScalar<long>("SELECT COUNT(*) FROM categoria WHERE codigo = 'V2-01-01-05'") > 0)
            return;
        // Without V2-01-01-03 there is nothing to copy attributes from, and the step ends without
        // inserting.
        if (conn.ExecuteScalar<long>("SELECT COUNT(*) FROM categoria WHERE codigo = 'V2-01-01-03'") == 0)
            return;

        // INSERT ... SELECT copies every attribute of V2-01-01-03, pai_id included, so the new
        // leaf gets the same parent. Only nome and codigo differ.
        conn.Execute(
            "INSERT INTO categoria(nome,pai_id,natureza,ativa,criado_em,codigo,grupo,peso_ipca,essencial,nao_consumo,vigencia_inicio,vigencia_fim,tratamento,grupo_ipca,kakeibo,natureza_orcamento,ficha_pagamento) " +
            "SELECT 'taxa de administração do imóvel alugado',pai_id,natureza,ativa,criado_em,'V2-01-01-05',grupo,peso_ipca,essencial,nao_consumo,vigencia_inicio,vigencia_fim,tratamento,grupo_ipca,kakeibo,natureza_orcamento,ficha_pagamento FROM categoria WHERE codigo = 'V2-01-01-03'");
    }
}

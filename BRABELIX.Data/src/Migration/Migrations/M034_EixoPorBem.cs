using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M034 — O eixo «POR BEM»: <c>lancamento.bem_id</c> e a redução da base do aluguel marcada
/// no <c>tratamento</c> das categorias. Migration por ADIÇÃO.
/// </summary>
/// <remarks>
/// <para>O VÍNCULO é OPCIONAL por construção: coluna NULL-ável — despesa SEM vínculo fica
/// NÃO-ATRIBUÍVEL.</para>
/// <para><c>bem_id</c> tem de FIGURAR nos SELECTs nomeados de <c>LancamentoRepositorio</c>.</para>
/// <para>❗ A REDUÇÃO DA BASE mora no <b>DADO</b>: o <c>tratamento</c> das categorias que a
/// carregam passa a ser <c>reduz_base_aluguel</c>; o UPDATE é idempotente.</para>
/// <para>ÂNCORA LEGAL: RIR/2018 art. 42, <c>IV</c> (cotas condominiais) e <c>I</c>
/// (impostos sobre o bem — IPTU). Taxas/emolumentos (<c>I</c>, parcial), sublocação
/// (<c>II</c>) e comissão de imobiliária (<c>III</c>) não têm categoria na taxonomia.</para>
/// </remarks>
public sealed class M034_EixoPorBem : IMigration
{
    public int Version => 34;
    public string Name => "eixo-por-bem-lancamento-bem-id-reduz-base-aluguel";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // bem_id has no ON DELETE clause, so the default action applies. Both UPDATEs set a fixed
        // value by code, so rerunning changes nothing. A base without one of the codes updates
        // zero rows without error.
        cmd.CommandText = @"
-- o VÍNCULO: a despesa (e o aluguel recebido) apontam para o bem que os gerou — OPCIONAL por construção
ALTER TABLE lancamento ADD COLUMN bem_id INTEGER REFERENCES bem(id);
CREATE INDEX IF NOT EXISTS ix_lancamento_bem ON lancamento(bem_id);

-- o CRITÉRIO da lei no dado: RIR/2018 art. 42, IV (condomínio) e I (impostos sobre o bem — IPTU).
-- ⚠️ Taxas/emolumentos (I, parcial), sublocação (II) e comissão de imobiliária (III) NÃO têm categoria
--    na taxonomia do dono — ficam DECLARADOS como ausência no ANEXO I até o dono decidir a categoria.
UPDATE categoria SET tratamento = 'reduz_base_aluguel' WHERE codigo = 'V2-01-01-02';  -- condomínio
UPDATE categoria SET tratamento = 'reduz_base_aluguel' WHERE codigo = 'V2-01-01-03';  -- IPTU";
        cmd.ExecuteNonQuery();
    }
}

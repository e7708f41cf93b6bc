using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Migração 48 — a categoria ganha o <b>GRUPO IPCA</b>, <b>binário</b> (uma categoria → um
/// grupo; sem rateio).
/// <para>
/// A coluna nasce <b>NULL</b> e recebe uma carga inicial pelo prefixo do código da árvore:
/// primeiro os prefixos largos, depois os sub-caminhos mais estreitos, que sobrescrevem.
/// </para>
/// </summary>
public sealed class M048_CategoriaGanhaGrupoIpca : IMigration
{
    public int Version => 48;
    public string Name => "categoria-ganha-grupo-ipca";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Every UPDATE overwrites, so order is the rule: a later, narrower prefix wins.
        // V2-01-05-02 becomes habitacao, then artigos_de_residencia, then fora_da_cesta.
        // V2-04-03-03 goes to despesas_pessoais and then back to saude_e_cuidados_pessoais. Codes
        // no prefix reaches, such as V2-10 or V2-11, keep NULL. Under V2-09, only the -03 branch
        // gets a group.
        cmd.CommandText =
            "ALTER TABLE categoria ADD COLUMN grupo_ipca TEXT NULL;" +
            "UPDATE categoria SET grupo_ipca='habitacao'                 WHERE codigo LIKE 'V2-01%';" +
            "UPDATE categoria SET grupo_ipca='alimentacao_e_bebidas'     WHERE codigo LIKE 'V2-02%';" +
            "UPDATE categoria SET grupo_ipca='transportes'               WHERE codigo LIKE 'V2-03%';" +
            "UPDATE categoria SET grupo_ipca='saude_e_cuidados_pessoais' WHERE codigo LIKE 'V2-04%';" +
            "UPDATE categoria SET grupo_ipca='educacao'                  WHERE codigo LIKE 'V2-05%';" +
            "UPDATE categoria SET grupo_ipca='despesas_pessoais'         WHERE codigo LIKE 'V2-06%';" +
            "UPDATE categoria SET grupo_ipca='vestuario'                 WHERE codigo LIKE 'V2-07%';" +
            "UPDATE categoria SET grupo_ipca='despesas_pessoais'         WHERE codigo LIKE 'V2-08%';" +
            // Sub-caminhos ESTREITOS depois dos largos — a última regra que casa vence.
            "UPDATE categoria SET grupo_ipca='comunicacao'           WHERE codigo LIKE 'V2-01-03%';" +
            "UPDATE categoria SET grupo_ipca='despesas_pessoais'     WHERE codigo LIKE 'V2-01-04%';" +
            "UPDATE categoria SET grupo_ipca='artigos_de_residencia' WHERE codigo LIKE 'V2-01-05%';" +
            "UPDATE categoria SET grupo_ipca='fora_da_cesta'         WHERE codigo LIKE 'V2-01-05-02%';" +
            "UPDATE categoria SET grupo_ipca='fora_da_cesta'         WHERE codigo LIKE 'V2-01-01-03%';" +
            "UPDATE categoria SET grupo_ipca='transportes'           WHERE codigo LIKE 'V2-05-02-03%';" +
            "UPDATE categoria SET grupo_ipca='despesas_pessoais'         WHERE codigo LIKE 'V2-04-03%';" +
            "UPDATE categoria SET grupo_ipca='saude_e_cuidados_pessoais' WHERE codigo LIKE 'V2-04-03-03%';" +
            "UPDATE categoria SET grupo_ipca='despesas_pessoais' WHERE codigo LIKE 'V2-09-03%';";
        cmd.ExecuteNonQuery();
    }
}

using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// A participação societária como grupo de bem, e o <c>empresa_id</c> do bem apontando para a pessoa jurídica.
///
/// O <c>CREATE TABLE bem_nova</c> é montado por texto a partir do <c>sql</c> do <b>próprio</b>
/// <c>sqlite_master</c>, para não perder coluna acrescentada por outra migração.
/// </summary>
public sealed class M150_ParticipacaoSocietaria : IMigration
{
    /// <summary>
    /// A versão.
    /// </summary>
    public int Version => 150;

    /// <summary>
    /// O nome.
    /// </summary>
    public string Name => "participacao-societaria";

    /// <summary>
    /// Sem isso a reconstituição da tabela esbarraria nas chaves estrangeiras que apontam para ela.
    /// </summary>
    public bool PrecisaFkDesligada => true;

    /// <summary>
    /// O que a migração faz.
    /// </summary>
    /// <param name="conn">A ligação aberta.</param>
    public void Up(SqliteConnection conn)
    {
        var colunas = conn.Query<string>("SELECT name FROM pragma_table_info('bem')").ToList();
        // If empresa_id is already present, the rebuild has been done, so a rerun returns without
        // touching the table.
        if (colunas.Contains("empresa_id")) return;

        var esquema = conn.ExecuteScalar<string>("SELECT sql FROM sqlite_master WHERE type='table' AND name='bem'") ?? throw new InvalidOperationException("a tabela bem não existe");
        // Everything from the first '(' onward is kept verbatim, so columns added by any migration
        // survive. Only the text before it is replaced, giving the new table name.
        var corte = esquema.IndexOf('(');
        if (!esquema.StartsWith("CREATE TABLE", StringComparison.OrdinalIgnoreCase) || corte < 0)
            throw new InvalidOperationException("o CREATE TABLE do bem não tem a forma esperada");

        var novo = "CREATE TABLE bem_nova " + esquema[corte..];
        // The CHECK text must match exactly. A variant spelling throws here instead of passing
        // through Replace unchanged and silently leaving 'participacao' out.
        if (!novo.Contains("grupo_dirpf IN ('imovel','movel')"))
            throw new InvalidOperationException("o CHECK do grupo do bem não tem a forma esperada (M065)");
        novo = novo.Replace("grupo_dirpf IN ('imovel','movel')", "grupo_dirpf IN ('imovel','movel','participacao')");

        var sit = novo.IndexOf("CHECK (situacao IN", StringComparison.Ordinal);
        if (sit < 0)
            throw new InvalidOperationException("o CHECK da situação do bem não tem a forma esperada (M065)");
        // The column definition ends in ", ", so whatever followed it stays a separate item. ON
        // DELETE RESTRICT blocks deleting a pessoa that a bem still points to when foreign keys
        // are enforced.
        novo = novo[..sit] + "empresa_id INTEGER NULL REFERENCES pessoa(id) ON DELETE RESTRICT, " + novo[sit..];

        ReconstrutorDeTabela.Reconstruir(conn, "bem", novo, "bem_nova", colunas, null);
        // The index serves lookups of bens by company. It is created after the rebuild, so it
        // belongs to the table now named bem.
        conn.Execute("CREATE INDEX IF NOT EXISTS ix_bem_empresa ON bem(empresa_id)");
    }
}

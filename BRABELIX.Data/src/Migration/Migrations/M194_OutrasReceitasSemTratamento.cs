using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// `outros` deixa de ser "Outras Receitas" no IRPF.
///
/// O código F-140 é da *fonte* — comissão, um pró-labore que passou do
/// teto, pagamento de terceiros, rateio que tem dono. Um PDF que a máquina
/// não reconhece cai aqui, e a fonte que cai aqui nunca é "outras receitas":
/// é exatamente a que a máquina não sabe o que é. Uns bancos oficiais
/// (Banco do Brasil, Caixa Econômica, BRB e Banco da Amazônia) imprimem
/// que essa receita é rendimento do exterior isento ou não tributado, o
/// código 30.
///
/// O tratamento da semente passou a ser `NULL` — principio 13: o motor
/// não presume o que uma fonte pagadora declara na natureza do pagamento.
///
/// A categoria já existe na tokeniz de cada máquina. Este passo desfaz a
/// atribuição na que foi criada pelo *nome*, sem o código: uma `outros`
/// que uma migration anterior deu por órfã (M165), de qualquer forma
/// criada pela mão de alguém, tem código nulo e não está aqui. Traz junto
/// qualquer `outros` filha de uma receita F-140, e a que herdou o código
/// levado — M158 levou os filhos só, e M173 também não trouxe o próprio
/// `outros` de volta.
///
/// Só desfaz onde a máquina ainda reproduz aquela semente. Um utilizador
/// que pôs uma premissa própria na sua `outros` mexeu de propósito, e a
/// premissa dele vale; o motor recusa tratamento de código 30 de qualquer
/// forma, e o vizinho passivo caiu no mesmo.
/// </summary>
public sealed class M194_OutrasReceitasSemTratamento : IMigration
{
    /// <summary>V2-16-01-05 — "Outros (não tributável)", código 30.</summary>
    public const string Codigo = "V2-16-01-05";

    /// <summary>
    /// Only rows still holding exactly this seeded value are cleared; any other value was set by
    /// hand and is left alone.
    /// </summary>
    public const string TratamentoDaSemente = "exclusiva_fonte";

    public int Version => 194;
    public string Name => "outras-receitas-outros-sem-tratamento";

    public void Up(SqliteConnection conn)
    {
        // Databases created before categoria had a codigo column cannot hold the seeded row, so
        // nothing is done.
        if ((int)conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('categoria') WHERE name='codigo'") == 0)
            return;

        // All four conditions must match: code, name, nature and the old treatment. A row with any
        // of them changed is not touched, and a second run matches nothing because tratamento is
        // already NULL.
        conn.Execute(
            "UPDATE categoria SET tratamento = NULL " +
            "WHERE codigo = @codigo AND nome = 'outros' AND natureza = 'receita' " +
            "AND tratamento = @velho",
            new { codigo = Codigo, velho = TratamentoDaSemente });
    }
}

using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// A série da opção tinha um único campo de data, informado pelo próprio cadastro.
///
/// Agora a série tem DOIS campos:
/// <list type="bullet">
/// <item><c>vencimento</c> — o dia real; fica vazio até ser informado de novo.</item>
/// <item><c>vencimento_sugerido</c> — o que o cadastro havia informado.</item>
/// </list>
///
/// O prêmio de um exercício passa para o preço da ação: por ação, soma ao preço de uma compra e
/// subtrai do de uma venda, e sai dos custos da operação.
/// </summary>
public sealed class M169_OpcoesVencimentoInformadoEPremioNoPreco : IMigration
{
    public int Version => 169;
    public string Name => "opcoes-vencimento-informado-e-premio-no-preco";

    public void Up(SqliteConnection conn)
    {
        // On a database without option series there is nothing to convert, and the method returns
        // before touching anything.
        if (conn.ExecuteScalar<long>(
            "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='opcao_serie'") == 0)
            return; // a tabela das séries ainda não existe

        // Já aplicada, não se refaz nada.
        if (conn.ExecuteScalar<long>(
            "SELECT count(*) FROM pragma_table_info('opcao_serie') WHERE name='vencimento_sugerido'") > 0)
            return;

        // This runs only once, because the guard above stops a second run; repeating it would move
        // the suggested date again and add the premium to the price twice.
        conn.Execute("ALTER TABLE opcao_serie ADD COLUMN vencimento_sugerido TEXT");

        // O que o cadastro havia informado passa a ser o sugerido; o vencimento zera.
        conn.Execute(
            "UPDATE opcao_serie SET vencimento_sugerido = vencimento, vencimento = NULL " +
            "WHERE vencimento IS NOT NULL");

        // O prêmio de cada exercício desce para o preço da ação da operação ligada.
        // A conta é feita em decimal, no C#.
        var ligacoes = conn.Query<(long operacaoId, string premio, string tipo, string quantidade,
                                   string preco, string custos)>(
            "SELECT o.id, CAST(x.ajuste_premio AS TEXT), o.tipo, CAST(o.quantidade AS TEXT), " +
            "CAST(o.preco_unitario AS TEXT), CAST(o.custos AS TEXT) " +
            "FROM opcao_operacao x JOIN operacao o ON o.id = x.operacao_acao_id " +
            "WHERE x.tipo='exercicio'").ToList();

        // Rows with an unreadable number, a zero premium or a quantity of zero or less are
        // skipped; the quantity check also prevents a division by zero.
        foreach (var (operacaoId, p, tipo, q, pr, c) in ligacoes)
        {
            if (!Num(p, out var premio) || premio == 0 ||
                !Num(q, out var qtd) || qtd <= 0 ||
                !Num(pr, out var preco) || !Num(c, out var custos))
                continue;

            // Example: premium 50 and quantity 100 give 0.50 per share; a purchase at 10.00 goes
            // to 10.50, a sale goes to 9.50, and costs drop by 50.
            var porAcao = premio / qtd;
            var sinal = tipo == "compra" ? 1m : -1m;
            conn.Execute(
                "UPDATE operacao SET preco_unitario=@p, custos=@c WHERE id=@id",
                new
                {
                    p = preco + sinal * porAcao,
                    c = custos - premio,
                    id = operacaoId
                });
        }
    }

    /// <summary>
    /// Parses with the invariant culture, because amounts are stored as invariant text, so "1.5"
    /// always reads as one and a half.
    /// </summary>
    private static bool Num(string s, out decimal v) =>
        decimal.TryParse(s, System.Globalization.NumberStyles.Number,
                         System.Globalization.CultureInfo.InvariantCulture, out v);
}

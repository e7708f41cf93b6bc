using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Dois códigos para o mesmo nome no mesmo grupo sobem a erro na árvore
/// (`V2TreeSchema.ExigirCodigosUnicos`), e a tokenização na abertura recusa o
/// cartão inteiro. O código novo chega pelo ano do motor, e até aqui encontrava a
/// casa ocupada: todo banco aberto numa máquina *em desenvolvimento* adotava o
/// código de um ano ainda não declarado para receitas inteiras, e a barreira
/// barrava a abertura inteira.
///
/// O que ganha código não é a amortização que já havia — essa foi semeada na forma
/// por `V2-11-02-03` (despesa humana) ou *também* pelo código HEIR da receita
/// (motor do IRPF), e ganhar o código aqui repetiria aquele nome uma terceira vez.
/// O que ganha o código é o amortização de empréstimo que o extrato do produtor
/// escreve por decisão de produto (RVR-050): outro conceito, que a legislação nomeia
/// em outro lugar ("valor dos empréstimos e financiamentos concedidos").
///
/// A Selic do Sisbacen carimbava o mesmo código no cálculo oficial, onde a receita é
/// gerada toda garantida (RT-143). Do lado condicional, decidido por produto, o
/// rendimento é o resíduo do amortização e fica sem cálculo.
///
/// Só roda onde a árvore já existe: sem o código antigo, não há árvore semeada para
/// receber a categoria nova, e o cadastro dela fica à cargo do schema.
/// </summary>
public sealed class M226_AmortizacaoDeEmprestimo : IMigration
{
    /// <summary>Amortização de empréstimo — outra classificação, o extrato de produto.</summary>
    public const string CodigoAmortizacaoDeEmprestimo = "V2-11-02-07";

    /// <summary>Código que a semente dava ao amortização antes do reparto. A migração não
    /// altera a semente (uma migração aplicada deve continuar reproduzindo o schema daquele
    /// passo exato); ela só conserta bancos onde a semente antiga já rodou.</summary>
    public const string CodigoAmortizacaoDeFinanciamento = "V2-11-02-03";

    public int Version => 226;
    public string Name => "amortizacao-de-emprestimo";

    public void Up(SqliteConnection conn)
    {
        // Without categoria.codigo no coded tree exists to insert into.
        if ((int)conn.ExecuteScalar<long>(
                "SELECT count(*) FROM pragma_table_info('categoria') WHERE name='codigo'") == 0)
            return;

        // Adds the row under parent V2-11-02 only when that parent exists and the new code is
        // still unused. This avoids a second category with the same code, and a repeat run inserts
        // nothing.
        conn.Execute("""
            INSERT INTO categoria (nome, pai_id, natureza, ativa, criado_em, codigo, grupo, nao_consumo, natureza_orcamento, kakeibo)
            SELECT 'amortização de empréstimo', (SELECT id FROM categoria WHERE codigo = 'V2-11-02'), 'nao_consumo', 1, datetime('now'), @novo, 'Finanças', 1, 'compromisso', 'fora_da_cesta'
            WHERE NOT EXISTS (SELECT 1 FROM categoria WHERE codigo = @novo) AND EXISTS (SELECT 1 FROM categoria WHERE codigo = 'V2-11-02');
            """,
            new { novo = CodigoAmortizacaoDeEmprestimo });
    }
}

/*
 * Covers two xlsx readers fed by Arquivos.Xlsx. B3Movimentacao.Ler takes the rows of the first
 * sheet from XlsxMinimo.LerPrimeiraAba and gives each movement a DestinoB3, adding problems to the
 * caller's error list. GradeDaPlanilha.Ler reads a budget grid of month columns and labelled rows.
 * It takes the year from the title, or else from the year passed in. TemGrade and PoucosMeses
 * judge the sheets from LerAbas by how many month columns they have.
 */
using BRABELIX.Import.B3;
using BRABELIX.Import.Planilha;
using Xunit;

namespace BRABELIX.Tests.Import;

public class PlanilhasTests
{
    [Fact]
    public void Movimentacao_da_B3_em_xlsx_vira_compra_e_dividendo()
    {
        // The ticker is the text before " - " in Produto. A settlement transfer becomes Compra and
        // "Dividendo" becomes Dividendo. The third row, whose Produto has no ticker prefix, is
        // still returned but as Ignorado.
        var xlsx = Arquivos.Xlsx(("Movimentação", [
            ["Entrada/Saída", "Data", "Movimentação", "Produto", "Instituição", "Quantidade", "Preço unitário", "Valor da Operação"],
            ["Credito", "15/03/2025", "Transferência - Liquidação", "ITSA4 - ITAUSA S.A.", "XP INVESTIMENTOS", "100", "10,50", "1.050,00"],
            ["Credito", "20/03/2025", "Dividendo", "PETR4 - PETROBRAS", "XP INVESTIMENTOS", "50", "0,40", "20,00"],
            ["Credito", "21/03/2025", "Transferência - Liquidação", "Tesouro Selic 2029", "XP INVESTIMENTOS", "1", "15000,00", "15.000,00"],
        ]));
        var erros = new List<string>();

        // The header row is not returned, so the three data rows give Count 3, in sheet order.
        var linhas = B3Movimentacao.Ler(XlsxMinimo.LerPrimeiraAba(xlsx), erros);

        Assert.Empty(erros);
        Assert.Equal(3, linhas.Count);
        Assert.Equal(("2025-03-15", "ITSA4", DestinoB3.Compra, 100m, 10.50m, 1050m),
            (linhas[0].DataIso, linhas[0].Ticker, linhas[0].Destino, linhas[0].Quantidade, linhas[0].PrecoUnitario, linhas[0].Valor));
        Assert.Equal((DestinoB3.Dividendo, 20m), (linhas[1].Destino, linhas[1].Valor));
        Assert.Equal(DestinoB3.Ignorado, linhas[2].Destino);
    }

    [Fact]
    public void Planilha_de_outro_tipo_ou_vazia_vira_erro_na_leitura_da_B3()
    {
        var erros = new List<string>();
        // Both calls append to the same list, so Collection checks the order: the wrong-headers
        // message first, then "planilha vazia" for an empty row set.
        Assert.Empty(B3Movimentacao.Ler(XlsxMinimo.LerPrimeiraAba(Arquivos.Xlsx(("Plan1", [["Nome", "Idade"], ["Ana", "30"]]))), erros));
        Assert.Empty(B3Movimentacao.Ler([], erros));
        Assert.Collection(erros, e => Assert.Contains("não é a planilha «Movimentação»", e), e => Assert.Equal("planilha vazia", e));
    }

    /// <summary>
    /// The title holds the year and the second row the month names. Rows with only a label
    /// ("Receitas", "Despesas", "Moradia") open sections, and the "Total de despesas" and "Sobra"
    /// rows are expected to be left out of Linhas.
    /// </summary>
    private static readonly string[][] Orcamento =
    [
        ["Orçamento da casa 2024"],
        ["", "jan", "fev", "mar", "abr"],
        ["Receitas"],
        ["Salário", "5.000,00", "5.000,00", "5.200,00", ""],
        ["Despesas"],
        ["Moradia"],
        ["Aluguel", "1.500,00", "1.500,00", "1.500,00", "1.500,00"],
        ["Energia elétrica", "200,00", "", "180,50", "0"],
        ["Total de despesas", "1.700,00", "1.500,00", "1.680,50", "1.500,00"],
        ["Sobra", "3.300,00", "3.500,00", "3.519,50", ""],
    ];

    [Fact]
    public void Grade_do_orcamento_le_meses_rubricas_grupos_e_o_ano_do_titulo()
    {
        // The title carries a year, so the 2030 passed in is not used and AnoAdivinhado stays
        // false.
        var grade = GradeDaPlanilha.Ler(Arquivos.Xlsx(("Orçamento", Orcamento)), 2030);

        Assert.True(grade.Lida, grade.Recusa);
        Assert.Equal(["2024-01", "2024-02", "2024-03", "2024-04"], grade.Meses);
        Assert.False(grade.AnoAdivinhado);
        Assert.Equal(["Salário", "Aluguel", "Energia elétrica"], grade.Linhas.Select(l => l.Rotulo));
        var salario = grade.Linhas[0];
        Assert.True(salario.Receita);
        // 5,000 + 5,000 + 5,200 = 15,200, and the blank fourth month adds nothing.
        Assert.Equal(15200m, salario.Total);
        var energia = grade.Linhas[2];
        // 200 + 180.50 = 380.50. The blank cell and the "0" cell do not count, so MesesComValor is
        // 2. Grupo is the nearest label-only row above, and Receita is false under "Despesas".
        Assert.Equal(("Moradia", false, 380.50m, 2), (energia.Grupo, energia.Receita, energia.Total, energia.MesesComValor));
        Assert.True(GradeDaPlanilha.TemGrade(XlsxMinimo.LerAbas(Arquivos.Xlsx(("Orçamento", Orcamento)))));
    }

    [Fact]
    public void Grade_sem_ano_no_titulo_usa_o_ano_dado_e_vira_o_ano_na_coluna_de_janeiro()
    {
        // With no year in the title, nov and dez take 2024, and jan after dez moves to 2025.
        var grade = GradeDaPlanilha.Ler(Arquivos.Xlsx(("Plan1", [["", "nov", "dez", "jan"], ["Mercado", "800", "900", "700"]])), 2024);

        Assert.Equal(["2024-11", "2024-12", "2025-01"], grade.Meses);
        Assert.True(grade.AnoAdivinhado);
    }

    [Fact]
    public void Grade_recusa_outro_arquivo_planilha_vazia_e_poucos_meses()
    {
        // CSV bytes, an empty array and a sheet with no rows each leave Lida false instead of
        // throwing.
        Assert.False(GradeDaPlanilha.Ler("Data;Valor\n"u8.ToArray(), 2024).Lida);
        Assert.False(GradeDaPlanilha.Ler([], 2024).Lida);
        Assert.False(GradeDaPlanilha.Ler(Arquivos.Xlsx(("Plan1", [])), 2024).Lida);
        // Two month columns are too few for a grid. PoucosMeses and Ler's Recusa both report the
        // count found.
        var poucos = XlsxMinimo.LerAbas(Arquivos.Xlsx(("Plan1", [["", "jan", "fev"], ["Mercado", "1", "2"]])));
        Assert.False(GradeDaPlanilha.TemGrade(poucos));
        Assert.Contains("2 meses", GradeDaPlanilha.PoucosMeses(poucos));
        Assert.Contains("2 meses", GradeDaPlanilha.Ler(Arquivos.Xlsx(("Plan1", [["", "jan", "fev"], ["Mercado", "1", "2"]])), 2024).Recusa);
    }
}

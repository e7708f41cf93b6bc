/*
 * Builds a PDF of placed text lines with the Arquivos helper, laid out as an income statement with
 * its total, official contribution and withheld tax. One salary receipt of that year is posted
 * with its withholdings. The screen then opens the PDF, names the payer and year, and lists each
 * line's situation against the receipts. Opening an unrelated PDF on the same screen is refused
 * with a message.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Repositories;
using BRABELIX.Tests.Import;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoB;

/// <summary>tela.conferir-informe: the income statement PDF checked against the year's taxable receipts.</summary>
public class ConferirInformeTests
{
    /// <summary>
    /// Each tuple is x, y and text. The amounts sit in a column at x=450 on the same y as their
    /// labels.
    /// </summary>
    private static byte[] Informe() => Arquivos.Pdf([
        (40, 800, "COMPROVANTE DE RENDIMENTOS PAGOS E DE IMPOSTO SOBRE A RENDA RETIDO NA FONTE"),
        (40, 785, "Ano-Calendário de 2025"), (40, 770, "1. Fonte Pagadora Pessoa Jurídica"),
        (40, 755, "CNPJ 12.345.678/0001-99"), (40, 740, "Nome Empresarial"), (200, 740, "EMPRESA EXEMPLO LTDA"),
        (40, 725, "2. Pessoa Física Beneficiária dos Rendimentos"), (40, 710, "CPF 529.982.247-25"),
        (40, 690, "3. Rendimentos Tributáveis, Deduções e Imposto sobre a Renda Retido na Fonte"),
        (40, 675, "01 Total dos rendimentos (inclusive férias)"), (450, 675, "60.000,00"),
        (40, 660, "02 Contribuição previdenciária oficial"), (450, 660, "6.000,00"),
        (40, 645, "05 Imposto sobre a renda retido na fonte"), (450, 645, "8.000,00"),
    ]);

    [AvaloniaFact]
    public void Informe_confere_com_o_salario_lancado_e_aponta_a_diferenca()
    {
        var b = new BaseDoTeste();
        var conta = b.Conta("Itaú");
        // Takes the lowest-id category whose treatment is 'tributavel_tabela'. The test expects
        // the new base to already contain one.
        var salario = b.Conn.ExecuteScalar<long>("SELECT id FROM categoria WHERE tratamento='tributavel_tabela' ORDER BY id LIMIT 1");
        // Contribution 6.000 matches the statement. Withheld tax 7.000 against 8.000 differs by
        // 1.000. The total's expected 1.000 equals 60.000 minus 46.000, 7.000 and 6.000.
        new LancamentoRepository(b.Conn).Inserir(BRABELIX.Data.Domain.Lancamento.Novo(conta, "2025-06-05", 46000m, salario, "Salário")
            with { IrRetido = 7000m, InssRetido = 6000m, FontePagadora = "EMPRESA EXEMPLO LTDA" });
        var vm = b.Abrir<ConferirInformeViewModel>("tela.conferir-informe");

        vm.Abrir(b.Arquivo("informe.pdf", Informe()));

        Assert.Contains("Comprovante de EMPRESA EXEMPLO LTDA, ano-calendário 2025: 1 recebimento lançado", vm.Cabecalho);
        // The situations follow the statement's order: total, contribution, tax.
        Assert.Equal(["difere em 1.000,00", "bate", "difere em 1.000,00"], vm.Linhas.Select(l => l.Situacao));
        Assert.Contains("2 itens diferem", vm.Resultado);

        // Eight generic lines make a PDF that is not the statement, and opening it yields a
        // refusal message.
        vm.Abrir(b.Arquivo("extrato.pdf", Arquivos.Pdf(Enumerable.Range(0, 8).Select(i => (40.0, 800.0 - 15 * i, $"Extrato da conta, linha {i}")).ToArray())));
        Assert.Contains("não é o comprovante de rendimentos", vm.Resultado);
    }
}

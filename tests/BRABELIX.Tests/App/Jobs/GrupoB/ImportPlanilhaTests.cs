/*
 * Runs the budget grid import twice: first on a statement CSV, which it refuses, then on an xlsx
 * grid of category rows by month. The year comes from the text field, because the grid's header
 * names only months, so it is set before analysing. Rows with no category get the one whose path
 * ends with their lowercased label before the totals are brought in.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Tests.Import;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoB;

/// <summary>tela.import-planilha: the budget grid's monthly totals come in by category; another file gives its reason.</summary>
public class ImportPlanilhaTests
{
    [AvaloniaFact]
    public void Grade_do_orcamento_traz_os_totais_do_mes_e_outro_arquivo_diz_o_motivo()
    {
        var b = new BaseDoTeste();
        var vm = b.Abrir<ImportPlanilhaViewModel>("tela.import-planilha");
        vm.AnoTxt = "2025";

        vm.CaminhoArquivo = b.Arquivo("extrato.csv", "Data;Valor\n01/01/2025;10,00\n");
        vm.Analisar();
        Assert.True(vm.TemRecusa);
        Assert.NotNull(vm.Previa);   // the card that shows the reason is the preview's

        vm.CaminhoArquivo = b.Arquivo("orcamento.xlsx", Arquivos.Xlsx(("Plan1", [
            ["Orçamento da casa 2025"],
            ["", "jan", "fev", "mar"],
            ["Salário", "5.000,00", "5.000,00", "5.200,00"],
            ["Aluguel", "1.500,00", "1.500,00", "1.500,00"],
            ["Total", "1.500,00", "1.500,00", "1.500,00"],
        ])));
        vm.Analisar();
        Assert.Contains("3 meses", vm.ResumoFmt);
        foreach (var l in vm.Linhas.Where(l => l.FaltaCategoria))
            l.Categoria = l.Categorias.First(c => c.Caminho.EndsWith(l.Rotulo.ToLowerInvariant(), StringComparison.Ordinal));
        Assert.Equal("Habitação › Moradia › aluguel", vm.Linhas.Single(l => l.Rotulo == "Aluguel").Categoria!.ToString());
        vm.TrazerCommand.Execute(null);

        // Two category rows over three months give 6 totals; the Total row is not counted among
        // them.
        Assert.Contains("6 totais mensais entraram em 3 meses", vm.Resultado);
    }
}

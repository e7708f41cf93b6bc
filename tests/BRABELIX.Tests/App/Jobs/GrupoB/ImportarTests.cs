/*
 * Feeds the general import screen a file it cannot place and then an OFX statement, and checks
 * where each one leads. The path goes into CaminhoDaPasta and the same command runs both times. In
 * the OFX case the OFX import becomes the active screen, already holding its preview.
 */
using System.Text;
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoB;

/// <summary>tela.importar: the file given opens the import that reads it; a file of no known kind gives its message.</summary>
public class ImportarTests
{
    [AvaloniaFact]
    public void O_ofx_abre_a_importacao_de_extratos_e_o_arquivo_desconhecido_e_recusado()
    {
        var b = new BaseDoTeste();
        var vm = b.Abrir<ImportarArquivoViewModel>("tela.importar");

        vm.CaminhoDaPasta = b.Arquivo("pessoas.csv", "Nome;Cidade\nMaria;Recife\n");
        vm.AbrirPastaColadaCommand.Execute(null);
        Assert.True(vm.NaoReconhecido);
        Assert.Contains("não é de um formato que o BRABELIX lê", vm.Resultado);

        vm.CaminhoDaPasta = b.Arquivo("novembro.ofx", Encoding.Latin1.GetBytes(
            ARevisarTests.Ofx(null, ("20261105", "1200.00", "F1", "TED RECEBIDA"), ("20261110", "-150.00", "F2", "CONTA DE LUZ"))));
        vm.AbrirPastaColadaCommand.Execute(null);
        Assert.Contains("A importação abriu com o arquivo", vm.Resultado);
        var ofx = Assert.IsType<ImportOfxViewModel>(b.Nav.TelaAtiva);
        // Both transactions in the OFX reach the preview.
        Assert.Equal(2, ofx.Previa!.Itens.Count);
    }
}

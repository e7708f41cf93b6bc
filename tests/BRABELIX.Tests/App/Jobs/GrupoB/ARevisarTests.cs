/*
 * Builds OFX statements as text and imports them through the import screen, then checks what the
 * review and pending-notice screens show. Ofx and ImportarOfx are internal so other tests can
 * import a statement the same way. The first test shows a real headless window built by the
 * ViewLocator. That way the category is chosen through the row's ComboBox, as a person would
 * choose it, rather than by setting the item directly. The second test inserts a notice by
 * repository and clears it from the screen.
 */
using System.Text;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BRABELIX.App;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Repositories;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoB;

/// <summary>tela.a-revisar and tela.a-tratar: what an import left for a decision, and deciding takes it out.</summary>
public class ARevisarTests
{
    /// <summary>An OFX statement of November 2026 with the lines given and, when given, the bank's closing balance.</summary>
    internal static string Ofx(string? saldo, params (string Data, string Valor, string Id, string Memo)[] linhas)
        => "OFXHEADER:100\r\nDATA:OFXSGML\r\nCHARSET:1252\r\n\r\n<OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS><CURDEF>BRL" +
           "<BANKACCTFROM><BANKID>0341<ACCTID>777</BANKACCTFROM><BANKTRANLIST><DTSTART>20261101<DTEND>20261130" +
           string.Concat(linhas.Select(l => $"<STMTTRN><TRNTYPE>OTHER<DTPOSTED>{l.Data}<TRNAMT>{l.Valor}<FITID>{l.Id}<MEMO>{l.Memo}</STMTTRN>")) +
           "</BANKTRANLIST>" + (saldo is null ? "" : $"<LEDGERBAL><BALAMT>{saldo}<DTASOF>20261130</LEDGERBAL>") + "</STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>";

    /// <summary>
    /// The text is written as Latin-1 bytes and the file is analysed. The target account is then
    /// picked by id from ContasDoApp, and the import is confirmed. Single throws if the account is
    /// missing from that list.
    /// </summary>
    internal static void ImportarOfx(BaseDoTeste b, long conta, string texto)
    {
        var vm = b.Abrir<ImportOfxViewModel>("tela.import-ofx");
        vm.CaminhoArquivo = b.Arquivo("extrato.ofx", Encoding.Latin1.GetBytes(texto));
        vm.AnalisarCommand.Execute(null);
        vm.ContaEscolhida = vm.ContasDoApp.Single(c => c.Id == conta);
        vm.ConfirmarCommand.Execute(null);
    }

    [AvaloniaFact]
    public void A_categoria_escolhida_na_linha_vale_e_o_revisado_sai_da_caixa()
    {
        var b = new BaseDoTeste();
        var conta = b.Conta("Itaú");
        ImportarOfx(b, conta, Ofx(null, ("20261110", "-150.00", "R1", "PAGTO CONCESSIONARIA 8812"),
                                  ("20261120", "-89.90", "R2", "COMPRA LOJA QWERTZ")));
        var vm = b.Abrir<ARevisarViewModel>("tela.a-revisar");
        // Both imported lines are waiting for review.
        Assert.Equal(2, vm.Itens.Count);

        // The row's category list, as the person picks from it on the screen.
        var janela = new Window { Width = 1400, Height = 900, Content = new ViewLocator().Build(vm), DataContext = vm };
        // Showing the window, running the dispatcher's pending jobs and updating the layout build
        // the visual tree. Only then does the row's ComboBox exist to be found.
        janela.Show();
        Dispatcher.UIThread.RunJobs();
        janela.UpdateLayout();
        // The ComboBox is matched by its automation id and by its row's item, the one whose
        // description contains "QWERTZ".
        var combo = janela.GetVisualDescendants().OfType<ComboBox>()
            .First(c => AutomationProperties.GetAutomationId(c) == "a-revisar-item-categoria"
                        && ((ItemARevisarVM)c.DataContext!).Descricao.Contains("QWERTZ"));
        var item = (ItemARevisarVM)combo.DataContext!;
        // Picking through the control sets the item's category and announces the change in Voz.
        combo.SelectedItem = item.CategoriasNaLista.First();
        Assert.False(item.SemCategoria);
        Assert.Contains("agora é", vm.Voz);

        // Marking the visible items as reviewed counts only the categorised one. The uncategorised
        // line stays in the box.
        vm.MarcarVisiveisCommand.Execute(null);
        Assert.Contains("1 lançamento revisado", vm.Voz);
        Assert.Equal("PAGTO CONCESSIONARIA 8812", Assert.Single(vm.Itens).Descricao);
        janela.Close();
    }

    [AvaloniaFact]
    public void O_aviso_a_tratar_sai_quando_marcado_como_visto()
    {
        var b = new BaseDoTeste();
        // A notice of kind SemVinculo is inserted with its key and text, so the pending-notice
        // screen has one group to show.
        new ATratarRepository(b.Conn).Inserir(ATratarRepository.SemVinculo, "sem-vinculo:1", "Conta do banco sem vínculo no BRABELIX.");
        // This route also opens an ARevisarViewModel. Its notices live in ATratar.
        var vm = b.Abrir<ARevisarViewModel>("tela.a-tratar");
        var grupo = Assert.Single(vm.ATratar.Grupos);

        // Marking the only group as seen empties the list and announces it in Voz.
        vm.ATratar.MarcarGrupoVistoCommand.Execute(grupo);
        Assert.True(vm.ATratar.Vazio);
        Assert.Contains("marcado como visto", vm.ATratar.Voz);
    }
}

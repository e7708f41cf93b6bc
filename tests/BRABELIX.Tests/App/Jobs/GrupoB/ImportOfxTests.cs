/*
 * Drives the bank-statement import screen end to end against a test base. Each test sets a file
 * path, runs the analysis, picks or creates the destination account and confirms. It then checks
 * the result text, the account balance or rows read back with Dapper. The first test imports an
 * OFX, a CSV and a PDF statement twice each to show that a repeat import adds nothing. The others
 * cover creating the file's missing account through the rendered view, an unreadable file, invoice
 * payments with and without a card account, and two lines linked to one investment.
 */
using System.Text;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BRABELIX.App;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Tests.Import;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoB;

/// <summary>tela.import-ofx: OFX, CSV and a bank PDF land in the chosen account; a second import adds nothing.</summary>
public class ImportOfxTests
{
    /// <summary>
    /// Holds three transactions whose sum, 3000.00 − 150.00 − 89.90 = 2760.10, equals the ledger
    /// balance, so a correct import leaves the account at exactly that figure. Its account number
    /// matches the one the tests give their accounts. Later tests swap memos with Replace to steer
    /// how single lines are classified.
    /// </summary>
    internal const string Ofx =
        "OFXHEADER:100\r\nDATA:OFXSGML\r\nCHARSET:1252\r\n\r\n<OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS><CURDEF>BRL" +
        "<BANKACCTFROM><BANKID>0341<BRANCHID>0001<ACCTID>12345-6</BANKACCTFROM><BANKTRANLIST><DTSTART>20260301<DTEND>20260331" +
        "<STMTTRN><TRNTYPE>CREDIT<DTPOSTED>20260305120000[-3:BRT]<TRNAMT>3000.00<FITID>N1<MEMO>TED RECEBIDA EMPRESA</STMTTRN>" +
        "<STMTTRN><TRNTYPE>DEBIT<DTPOSTED>20260310120000[-3:BRT]<TRNAMT>-150.00<FITID>N2<MEMO>CONTA DE LUZ</STMTTRN>" +
        "<STMTTRN><TRNTYPE>DEBIT<DTPOSTED>20260320120000[-3:BRT]<TRNAMT>-89.90<FITID>N3<MEMO>PADARIA CENTRAL</STMTTRN>" +
        "</BANKTRANLIST><LEDGERBAL><BALAMT>2760.10<DTASOF>20260331</LEDGERBAL></STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>";

    /// <summary>
    /// Walks the screen in the order its commands need: the path is set before the analysis, which
    /// fills ContasDoApp, and the account is chosen before confirming. Single throws if the account
    /// id is not offered, so the test fails early.
    /// </summary>
    private static ImportOfxViewModel Importar(BaseDoTeste b, string arquivo, long conta)
    {
        var vm = b.Abrir<ImportOfxViewModel>("tela.import-ofx");
        vm.CaminhoArquivo = arquivo;
        vm.AnalisarCommand.Execute(null);
        vm.ContaEscolhida = vm.ContasDoApp.Single(c => c.Id == conta);
        vm.ConfirmarCommand.Execute(null);
        return vm;
    }

    [AvaloniaFact]
    public void Ofx_csv_e_pdf_do_banco_entram_na_conta_e_a_segunda_vez_nada_entra()
    {
        var b = new BaseDoTeste();
        var conta = b.Conta("Itaú", numero: "12345-6");
        var ofx = b.Arquivo("marco.ofx", Encoding.Latin1.GetBytes(Ofx));

        var primeira = Importar(b, ofx, conta).ResultadoImport;
        Assert.Contains("3 lançamentos importados", primeira);
        Assert.DoesNotContain("ligado", primeira);   // no investment was chosen in the preview
        Assert.Equal(2760.10m, b.Saldo(conta));
        // Importing the same file again must not duplicate any entry, so the balance stays at
        // 2760.10.
        Importar(b, ofx, conta);
        Assert.Equal(2760.10m, b.Saldo(conta));

        // The file is semicolon-separated, with day-first dates and comma decimals. Its lines sum
        // to −210.50 + 400.00 − 35.20 = 154.30, which must count once even though the file is
        // imported twice.
        var csv = b.Arquivo("fevereiro.csv", "Data;Descrição;Valor\n02/02/2026;SUPERMERCADO BOM;-210,50\n15/02/2026;PIX RECEBIDO JOAO;400,00\n28/02/2026;FARMACIA SAUDE;-35,20\n");
        Importar(b, csv, conta);
        Importar(b, csv, conta);
        Assert.Equal(2760.10m + 154.30m, b.Saldo(conta));

        // Each tuple places a piece of text on the page, so a row's cells share a height and a
        // column's cells share a horizontal position under their header. The opening and final
        // balance rows have no movement column. Only the three movements, 500 − 200 − 25 = 275,
        // should become entries, which takes the running balance from 1.000,00 to 1.275,00.
        var pdf = b.Arquivo("janeiro.pdf", Arquivos.Pdf([
            (40, 800, "Extrato da Conta Investimento"), (40, 785, "Conta investimento 001234567"),
            (40, 770, "Período de 01/01/2026 a 31/01/2026"), (40, 740, "Conta corrente - Movimentação"),
            (40, 725, "Data"), (110, 725, "Histórico"), (300, 725, "Movimentação R$"), (420, 725, "Saldo R$"),
            (40, 710, "01/01/2026"), (110, 710, "Saldo Anterior"), (470, 710, "1.000,00"),
            (40, 695, "05/01/2026"), (110, 695, "PIX RECEBIDO FULANO"), (330, 695, "500,00"), (470, 695, "1.500,00"),
            (40, 680, "10/01/2026"), (110, 680, "COMPRA CARTAO"), (330, 680, "-200,00"), (470, 680, "1.300,00"),
            (40, 665, "20/01/2026"), (110, 665, "TARIFA PACOTE"), (330, 665, "-25,00"), (470, 665, "1.275,00"),
            (40, 650, "31/01/2026"), (110, 650, "Saldo Final"), (470, 650, "1.275,00"),
        ]));
        Importar(b, pdf, conta);
        Importar(b, pdf, conta);
        Assert.Equal(2760.10m + 154.30m + 275m, b.Saldo(conta));
    }

    [AvaloniaFact]
    public void A_conta_do_arquivo_que_falta_e_criada_pela_tela_para_a_pessoa_escolhida()
    {
        var b = new BaseDoTeste();
        new PessoaRepository(b.Conn).Inserir(Pessoa.Nova("Ana Souza"));
        new PessoaRepository(b.Conn).Inserir(Pessoa.Nova("Bruno Lima"));
        var vm = b.Abrir<ImportOfxViewModel>("tela.import-ofx");
        vm.CaminhoArquivo = b.Arquivo("marco.ofx", Encoding.Latin1.GetBytes(Ofx));
        vm.AnalisarCommand.Execute(null);
        // No account carries the file's number, so the analysis blocks confirmation and says why.
        Assert.Contains("crie a conta do arquivo", vm.MotivoDoImportarTravado);

        // The view is built and shown so the create-account controls exist. Running the dispatcher
        // jobs and a layout pass before searching lets bindings and visibility settle.
        var janela = new Window { Width = 1280, Height = 800, Content = new ViewLocator().Build(vm), DataContext = vm };
        janela.Show();
        Dispatcher.UIThread.RunJobs();
        janela.UpdateLayout();
        // Matches only the one control with that automation id that is effectively visible, so a
        // hidden control with the same id does not count.
        T Controle<T>(string id) where T : Control => janela.GetVisualDescendants().OfType<T>()
            .Single(c => AutomationProperties.GetAutomationId(c) == id && c.IsEffectivelyVisible);
        var pessoa = Controle<ComboBox>("ofx-conta-do-arquivo-pessoa");
        pessoa.SelectedItem = vm.PessoasDaBase.Single(p => p.Nome == "Bruno Lima");
        // The person is set through the combo box's binding, not the view model, and the button's
        // command is executed as a click would.
        Controle<Button>("ofx-criar-conta-do-arquivo").Command!.Execute(null);
        janela.Close();

        // Creating the account also selects it. The query confirms that it holds the file's
        // account number and belongs to the person picked in the combo box.
        var conta = Assert.IsType<ContaDoApp>(vm.ContaEscolhida);
        Assert.Equal("Bruno Lima", Dapper.SqlMapper.ExecuteScalar<string>(b.Conn,
            "SELECT p.nome FROM conta c JOIN pessoa p ON p.id=c.pessoa_id WHERE c.id=@id AND c.numero='12345-6'", new { id = conta.Id }));
        vm.ConfirmarCommand.Execute(null);
        Assert.Contains("3 lançamentos importados", vm.ResultadoImport);
        Assert.Equal(2760.10m, b.Saldo(conta.Id));
    }

    [AvaloniaFact]
    public void Arquivo_de_outro_tipo_da_a_mensagem_e_nada_entra()
    {
        var b = new BaseDoTeste();
        var conta = b.Conta("Itaú");
        var vm = b.Abrir<ImportOfxViewModel>("tela.import-ofx");
        vm.CaminhoArquivo = b.Arquivo("pessoas.csv", "Nome;Cidade\nMaria;Recife\n");
        vm.AnalisarCommand.Execute(null);
        // A CSV whose columns are not a statement is rejected at analysis, and the account balance
        // stays at zero.
        Assert.Contains("não é legível", vm.ErroLeitura);
        Assert.Equal(0m, b.Saldo(conta));
    }

    [AvaloniaFact]
    public void Sem_pessoa_no_destino_o_unico_cartao_sem_pessoa_aparece_uma_vez_e_fica_fixado()
    {
        var b = new BaseDoTeste();
        var conta = b.Conta("Corrente", numero: "12345-6");
        // This is the only card account in the base. The memo swap below makes one line read as an
        // invoice payment.
        var cartao = new ContaRepository(b.Conn).Inserir(Conta.Nova("Itaú Cartão", "cartao", "BRL", "Itaú") with { DiaFechamento = 3, DiaVencimento = 10 }).Id;
        var ofx = Ofx.Replace("<MEMO>CONTA DE LUZ", "<MEMO>PAGAMENTO FATURA ITAU");
        var vm = b.Abrir<ImportOfxViewModel>("tela.import-ofx");
        vm.CaminhoArquivo = b.Arquivo("marco.ofx", Encoding.Latin1.GetBytes(ofx));
        vm.AnalisarCommand.Execute(null);
        vm.ContaEscolhida = vm.ContasDoApp.Single(c => c.Id == conta);
        var linha = vm.Itens.Single(i => i.Item.Transacao.Memo == "PAGAMENTO FATURA ITAU");

        // The options hold the 0 entry first and then the card. As the only candidate, the card is
        // preselected, so confirming records one payment on the card and none loose.
        Assert.Equal([0L, cartao], linha.CartoesPossiveis.Select(c => c.Id));
        Assert.Equal(cartao, linha.CartaoQueRecebe?.Id);
        vm.ConfirmarCommand.Execute(null);
        Assert.Equal((1, 0), (vm.UltimosPagamentosNoCartao, vm.UltimosPagamentosSoltos));
    }

    [AvaloniaFact]
    public void Pagamento_de_fatura_sem_cartao_entra_solto_sem_aviso_de_falha()
    {
        var b = new BaseDoTeste();
        var conta = b.Conta("Corrente", numero: "12345-6");
        var ofx = Ofx.Replace("<MEMO>CONTA DE LUZ", "<MEMO>PAGAMENTO FATURA ITAU");
        var vm = b.Abrir<ImportOfxViewModel>("tela.import-ofx");
        vm.CaminhoArquivo = b.Arquivo("marco.ofx", Encoding.Latin1.GetBytes(ofx));
        vm.AnalisarCommand.Execute(null);
        vm.ContaEscolhida = vm.ContasDoApp.Single(c => c.Id == conta);
        // With no card account, the line falls back to the 0 entry. Confirming records it as a
        // loose payment, and the report carries no failure message for it.
        Assert.Equal(0L, vm.Itens.Single(i => i.Item.Transacao.Memo == "PAGAMENTO FATURA ITAU").CartaoQueRecebe?.Id);
        vm.ConfirmarCommand.Execute(null);

        Assert.Equal((0, 1), (vm.UltimosPagamentosNoCartao, vm.UltimosPagamentosSoltos));
        Assert.DoesNotContain(vm.UltimoRelatorio.Motivos, a => a.Contains("NÃO registrado"));
    }

    [AvaloniaFact]
    public void Duas_linhas_ligadas_a_mesma_aplicacao_ficam_cada_uma_ligada_pela_sua_linha()
    {
        var b = new BaseDoTeste();
        // The investment is inserted straight into its table and its id returned, so the preview
        // can offer it on each line.
        var conta = new ContaRepository(b.Conn).Inserir(Conta.Nova("Corrente", "corrente", "BRL", "Itaú") with { Numero = "12345-6" }).Id;
        var aplicacao = Dapper.SqlMapper.ExecuteScalar<long>(b.Conn,
            "INSERT INTO aplicacao_financeira(classe, tipo, nome, data_aplicacao, valor_aplicado, conta_id, criado_em) " +
            "VALUES ('rf', 'cdb', 'CDB Itaú', '2026-01-02', '1000', @conta, '2026-01-02T00:00:00') RETURNING id", new { conta });
        // Both memos begin with the same prefix, so the loop below selects both lines and links
        // them to the same investment.
        var ofx = Ofx.Replace("<MEMO>CONTA DE LUZ", "<MEMO>APLICACAO CDB").Replace("<MEMO>PADARIA CENTRAL", "<MEMO>APLICACAO CDB DI");
        var vm = b.Abrir<ImportOfxViewModel>("tela.import-ofx");
        vm.CaminhoArquivo = b.Arquivo("marco.ofx", Encoding.Latin1.GetBytes(ofx));
        vm.AnalisarCommand.Execute(null);
        vm.ContaEscolhida = vm.ContasDoApp.Single(c => c.Id == conta);
        foreach (var linha in vm.Itens.Where(i => i.Item.Transacao.Memo.StartsWith("APLICACAO CDB")))
        {
            linha.Categoria = linha.Opcoes.Single(o => o.Codigo == "V2-11-05-03");
            linha.AplicacaoEscolhida = linha.OpcoesDeAplicacao.Single(o => o.Id == aplicacao);
        }
        Assert.Equal(2, vm.LinhasComAplicacao);
        vm.ConfirmarCommand.Execute(null);

        // Entry ids and the link table's import-item ids are read back sorted. The two lists must
        // be equal, so each line keeps its own link instead of one link covering both.
        var linhas = Dapper.SqlMapper.Query<long>(b.Conn,
            "SELECT id FROM lancamento WHERE conta_id=@conta AND descricao LIKE 'APLICACAO CDB%' ORDER BY id", new { conta });
        var ligadas = Dapper.SqlMapper.Query<long>(b.Conn,
            "SELECT importacao_item_id FROM lancamento_aplicacao WHERE aplicacao_id=@aplicacao ORDER BY importacao_item_id", new { aplicacao });
        Assert.Equal(2, linhas.Count());
        Assert.Equal(linhas, ligadas);
    }
}

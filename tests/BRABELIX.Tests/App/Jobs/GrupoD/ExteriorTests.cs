/*
 * Tests the foreign-investment screen and its services. One test creates an application through
 * the rendered screen, posts a buy and a sale at their day's PTAX, and works out the year's tax.
 * It then tries a correction that must be refused. Another totals a portfolio in which one row has
 * no quote. A third shows that a year with a declared result gives no deduction for tax its
 * calculation did not use.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoD;

/// <summary>tela.exterior: an application abroad bought and sold at the day's PTAX, and the year's 15% tax.</summary>
public class ExteriorTests
{
    [AvaloniaFact]
    public void Aplicacao_em_dolar_comprada_e_vendida_pela_ptax_da_o_imposto_anual_de_15pct()
    {
        var b = new BaseDoTeste();
        b.Conn.Execute("INSERT INTO pessoa(nome,cpf,criado_em) VALUES('Ana','52998224725','2025-01-01T00:00:00')");
        var vm = b.Abrir<ExteriorViewModel>("tela.exterior");
        var janela = new Window { Content = new BRABELIX.App.ViewLocator().Build(vm), DataContext = vm };
        janela.Show();
        // Runs the queued dispatcher jobs so the view's bindings are in place before the commands
        // run.
        Dispatcher.UIThread.RunJobs();

        vm.CriarAplicacaoCommand.Execute(null);
        // Creating without a name is refused; once the name is set, the same command creates the
        // application.
        Assert.StartsWith("Informe o nome e a moeda", vm.ResultadoLancamento);
        vm.NovoNomeAplicacao = "Corretora US";
        vm.CriarAplicacaoCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        // The box shows the new application (a new list used to leave it blank).
        Assert.Equal(0, janela.GetVisualDescendants().OfType<ComboBox>()
            .Single(c => AutomationProperties.GetAutomationId(c) == "ext-aplicacao").SelectedIndex);

        // Registers the day's PTAX before posting, so the event can be converted. It then posts an
        // event of the given type index with 50 units.
        void Evento(int tipo, string data, string ptax, string valor)
        {
            vm.PtaxData = data; vm.PtaxValor = ptax;
            vm.InformarPtaxCommand.Execute(null);
            vm.TipoEvento = tipo; vm.DataEvento = data; vm.ValorEvento = valor; vm.QuantidadeEvento = "50";
            vm.LancarEventoCommand.Execute(null);
        }
        // The buy: 10.000 × 5,20 = 52.000,00 BRL of cost.
        Evento(2, "10/03/2025", "5,2000", "10000");
        Assert.Contains("custo 52.000,00 BRL", vm.ResultadoLancamento);
        // The sale: 12.000 × 5,50 = 66.000,00 BRL, less the 52.000,00 cost, is a gain of
        // 14.000,00.
        Evento(3, "22/09/2025", "5,5000", "12000");
        Assert.Contains("ganho 14.000,00", vm.ResultadoLancamento);

        vm.AnoAnual = "2025";
        // 15% of the 14.000,00 gain is 2.100,00.
        vm.ApurarAnoCommand.Execute(null);
        Assert.Equal(("14.000,00", "2.100,00"), (vm.AnualBaseFmt, vm.AnualImpostoFmt));

        // The buy corrected into income would leave the later sale without units: refused, the buy stays.
        vm.CorrigirEventoCommand.Execute(vm.EventosDaAplicacao.Single(e => e.Tipo == "aporte"));
        vm.TipoEvento = 0;
        vm.LancarEventoCommand.Execute(null);
        Assert.StartsWith("Não lançado: sem", vm.ResultadoLancamento);
        Assert.Contains(vm.EventosDaAplicacao, e => e.Tipo == "aporte");
    }

    [Fact]
    public void Total_em_dolar_deixa_em_branco_a_linha_sem_cotacao_e_soma_as_outras()
    {
        var dia = "2025-09-22";
        var cotada = new LinhaExteriorCarteira(1, "AAPL", "Apple", "USD", 10m, 5000m,
            new CotaEncontrada(120m, dia, dia, "teste", null), new CotaEncontrada(5m, dia, dia, "teste", null), null, 1000m);
        var semCotacao = new LinhaExteriorCarteira(2, "MSFT", "Microsoft", "USD", 5m, 2500m,
            null, null, "sem cotação de MSFT: clique em Atualizar cotações", 500m);

        // Only the quoted row adds to the result. The row without a quote is counted in SemValor
        // instead of being valued.
        var total = ExteriorNaCarteira.Total([cotada, semCotacao]);
        Assert.Equal((200m, 1), (total.ResultadoMoeda, total.SemValor));   // 10 × 120 − 1.000
    }

    [AvaloniaFact]
    public void Ano_com_resultado_declarado_nao_da_deducao_por_conta_que_o_imposto_do_ano_nao_usou()
    {
        var b = new BaseDoTeste();
        var app = b.Conn.ExecuteScalar<long>(
            "INSERT INTO aplicacao_exterior(nome,moeda,criado_em) VALUES('Corretora US','USD','2025-01-01T00:00:00'); SELECT last_insert_rowid();");
        // An income of 200 in the currency at 5,0000 is 1.000 BRL, and 20 of tax paid is 100 BRL,
        // stored with 0 in the refundable column.
        b.Conn.Execute("""
            INSERT INTO evento_exterior(aplicacao_exterior_id,tipo,data,valor_moeda,cotacao_informada,valor_brl,imposto_reembolsavel,criado_em)
            VALUES(@app,'rendimento','2025-06-10','200','5.0000','1000',NULL,'2025-06-10T00:00:00'),
                  (@app,'imposto_pago','2025-06-10','20','5.0000','100',0,'2025-06-10T00:00:00')
            """, new { app });
        // A declared result for the same year, with no tax paid.
        b.Conn.Execute("INSERT INTO exterior_resultado_declarado(ano,rendimento_ou_perda,imposto_pago,criado_em) VALUES(2025,'200','0','2026-04-01T00:00:00')");
        var servico = new ApuracaoExteriorService(b.Conn);

        var ano = servico.ApurarAno(2025, 0m);
        var deducoes = servico.DeducoesDoAno(2025);

        // The year's tax came from the declared 200 with no tax paid: no account deducts the ledger's 100.
        Assert.Equal((200m, 0m), (ano.Resultado.GanhoBrl, ano.Resultado.Credito));
        // The deductible amounts across all accounts must add up to the year's credit, which is
        // zero here.
        Assert.Equal(ano.Resultado.Credito, deducoes.Sum(d => d.Detalhe.Deduzivel));
    }
}

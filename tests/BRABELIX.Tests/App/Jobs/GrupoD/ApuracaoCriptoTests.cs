/*
 * Inserts one person, one crypto asset and three operations directly in SQL, then runs the monthly
 * crypto apuração for two months. The inserts refer to id 1, so they assume a base with no earlier
 * person or asset rows. The month whose sales stay under the limit is exempt. The other month owes
 * tax, and its DARF is recorded and read back from the repository.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Repositories;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoD;

/// <summary>tela.apuracao-cripto: sales above the monthly R$ 35 mil exemption are taxed with a DARF 4600; below it, exempt.</summary>
public class ApuracaoCriptoTests
{
    [AvaloniaFact]
    public void Venda_acima_de_35_mil_no_mes_da_darf_4600_e_abaixo_e_isenta()
    {
        var b = new BaseDoTeste();
        b.Conn.Execute("""
            INSERT INTO pessoa(nome,cpf,criado_em) VALUES('Ana','52998224725','2025-01-01T00:00:00');
            INSERT INTO cripto_ativo(simbolo,criado_em) VALUES('BTC','2025-01-01');
            INSERT INTO cripto_operacao(cripto_ativo_id,tipo,data,quantidade,preco_unitario,custodia,criado_em,pessoa_id) VALUES
             (1,'compra','2025-06-05','0.4','300000','nacional','2025-01-01',1),
             (1,'venda','2025-07-20','0.2','350000','nacional','2025-01-01',1),
             (1,'venda','2025-08-20','0.1','340000','nacional','2025-01-01',1);
            """);
        var vm = b.Abrir<ApuracaoCriptoViewModel>("tela.apuracao-cripto");

        vm.Ano = 2025; vm.Mes = 8;
        vm.ApurarCommand.Execute(null);
        // The gain is 0,1 × (340.000 − 300.000) = 4.000.
        Assert.Equal("4.000,00", vm.GanhoTotalFmt); // 34.000 sold: under the limit
        Assert.True(vm.SituacaoIsento);

        vm.Mes = 7;
        vm.ApurarCommand.Execute(null);
        // 0,2 × 350.000 = 70.000 is sold, for a gain of 0,2 × (350.000 − 300.000) = 10.000 and a
        // tax of 15% of it, 1.500.
        Assert.Equal(("10.000,00", "1.500,00"), (vm.GanhoTotalFmt, vm.ImpostoTotalFmt));
        vm.GravarEPrepararDarfCommand.Execute(null);
        var darf = Assert.Single(new DarfRepository(b.Conn).Listar());
        Assert.Equal(("4600", "2025-07", 1500m, "2025-08-29"), (darf.Codigo, darf.Competencia, darf.Valor, darf.Vencimento));
    }
}

/*
 * Seeds a person, a brokerage account, one stock and four trades by SQL, then computes two months
 * of stock apuração on the screen. The first month ends in a loss, which is recorded. The second
 * month's gain is reduced by that loss and taxed, and its DARF is recorded and read back. The
 * inserts use id 1 throughout, so they assume the tables start empty.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Repositories;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoD;

/// <summary>tela.apuracao-rv: a loss in one month carried into the next month's gain, its tax and its DARF.</summary>
public class ApuracaoRvTests
{
    [AvaloniaFact]
    public void Prejuizo_de_agosto_abate_o_ganho_de_setembro_e_o_darf_6015_e_preparado()
    {
        var b = new BaseDoTeste();
        b.Conn.Execute("""
            INSERT INTO pessoa(nome,cpf,criado_em) VALUES('Ana','52998224725','2025-01-01T00:00:00');
            INSERT INTO conta(nome,tipo,criado_em,pessoa_id) VALUES('Corretora','corretora','2025-01-01',1);
            INSERT INTO ativo(ticker,classe,criado_em) VALUES('PETR4','acao','2025-01-01');
            INSERT INTO operacao(ativo_id,conta_id,tipo,data,quantidade,preco_unitario,custos,criado_em) VALUES
             (1,1,'compra','2025-08-04','1000','35','0','2025-01-01'), (1,1,'venda','2025-08-20','1000','30','0','2025-01-01'),
             (1,1,'compra','2025-09-02','1000','28','0','2025-01-01'), (1,1,'venda','2025-09-25','1000','40','0','2025-01-01');
            """);
        var vm = b.Abrir<ApuracaoRvViewModel>("tela.apuracao-rv");
        Assert.Equal(1, vm.PessoaEscolhida); // all operations are Ana's

        vm.Ano = 2025; vm.Mes = 8;
        vm.ApurarCommand.Execute(null);
        // 1.000 × (30 − 35) = −5.000, so nothing is owed.
        Assert.Equal("-5.000,00", vm.ResultadoFmt);
        Assert.Equal("0,00", vm.DarfDevidoFmt);
        // August is recorded before September is computed, the order in which the test expects the
        // loss to carry over.
        vm.GravarCommand.Execute(null);

        vm.Mes = 9;
        vm.ApurarCommand.Execute(null);
        Assert.Equal("12.000,00", vm.ResultadoFmt);
        Assert.Equal("5.000,00", vm.PrejuizoCompensadoFmt);
        Assert.Equal("7.000,00", vm.BaseFmt);
        // 1.000 × (40 − 28) = 12.000, less the 5.000 loss, gives 7.000; 15% of it is 1.050.
        Assert.Equal("1.050,00", vm.ImpostoFmt);
        vm.GravarEPrepararDarfCommand.Execute(null);

        var darf = Assert.Single(new DarfRepository(b.Conn).Listar());
        Assert.Equal(("6015", "2025-09", 1050m, "2025-10-31"), (darf.Codigo, darf.Competencia, darf.Valor, darf.Vencimento));
    }
}

/*
 * A headless test inserts a March 2025 stock sale with a gain and no assessment, then opens the
 * retroactive screen. It checks that the month is listed as pending and late, with its principal
 * and fine. It then checks that the batch command records the assessment and prepares one DARF
 * 6015 for that month.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Repositories;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoD;

/// <summary>tela.retroativo-rv: a past month with a taxable sale and no assessment becomes a late DARF.</summary>
public class RetroativoRvTests
{
    [AvaloniaFact]
    public void Mes_passado_sem_apuracao_entra_no_plano_com_multa_e_vira_darf()
    {
        var b = new BaseDoTeste();
        // Selling at 50 the 500 shares bought at 40, with no costs, gives a 5.000,00 gain on
        // 25.000,00 of sales, which is above the monthly exemption.
        b.Conn.Execute("""
            INSERT INTO pessoa(nome,cpf,criado_em) VALUES('Ana','52998224725','2025-01-01T00:00:00');
            INSERT INTO conta(nome,tipo,criado_em,pessoa_id) VALUES('Corretora','corretora','2025-01-01',1);
            INSERT INTO ativo(ticker,classe,criado_em) VALUES('VALE3','acao','2025-01-01');
            INSERT INTO operacao(ativo_id,conta_id,tipo,data,quantidade,preco_unitario,custos,criado_em) VALUES
             (1,1,'compra','2025-03-03','500','40','0','2025-01-01'), (1,1,'venda','2025-03-27','500','50','0','2025-01-01');
            """);
        var vm = b.Abrir<RetroativoRvViewModel>("tela.retroativo-rv");
        Assert.True(vm.TemPendentes);
        var linha = Assert.Single(vm.Linhas);
        Assert.Equal(("750,00", "150,00"), (linha.PrincipalFmt, linha.MultaFmt)); // 15% of 5.000; the fine's 20% cap
        Assert.True(linha.EhEmAtraso);

        // One command computes, records and prepares the DARF, and reports each month in
        // ResultadoDoLote.
        vm.ApurarGravarEPrepararCommand.Execute(null);
        Assert.Contains("03/2025 gravada, DARF de 750,00", vm.ResultadoDoLote);
        var darf = Assert.Single(new DarfRepository(b.Conn).Listar());
        // The DARF keeps March as its competência, with a due date in April.
        Assert.Equal(("6015", "2025-03", "2025-04-30"), (darf.Codigo, darf.Competencia, darf.Vencimento));
    }
}

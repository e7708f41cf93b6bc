using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Repositories;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoD;

/// <summary>tela.gcap: a property sold at a gain, reduced by the FR factor, taxed at 15% with its DARF 4600.</summary>
public class GcapTests
{
    [AvaloniaFact]
    public void Imovel_vendido_com_ganho_sem_isencao_da_imposto_e_darf_4600()
    {
        var b = new BaseDoTeste();
        b.Conn.Execute("""
            INSERT INTO pessoa(nome,cpf,criado_em) VALUES('Ana','52998224725','2025-01-01T00:00:00');
            INSERT INTO bem(descricao,grupo_dirpf,data_aquisicao,situacao,data_saida,valor_saida,criado_em,pessoa_id)
              VALUES('Apartamento','imovel','2015-05-10','vendido','2025-10-15','600000','2025-01-01',1);
            INSERT INTO bem_componente(bem_id,tipo,data,valor,criado_em) VALUES(1,'custo_aquisicao','2015-05-10','300000','2025-01-01');
            """);
        var vm = b.Abrir<ApuracaoGcapViewModel>("tela.gcap");
        vm.Ano = 2025;
        Assert.NotNull(vm.Selecionado);
        vm.UnicoImovelNao = true; vm.PequenoValorNao = true; vm.ReinvestiuNao = true;
        vm.ApurarCommand.Execute(null);
        Assert.Equal("300.000,00", vm.GanhoBrutoFmt);
        Assert.Equal("193.842,57", vm.GanhoReduzidoFmt); // 300.000 / 1,0035^125 months (FR2)
        Assert.Equal("29.076,39", vm.ImpostoFmt);

        vm.GravarEPrepararDarfCommand.Execute(null);
        var darf = Assert.Single(new DarfRepository(b.Conn).Listar());
        Assert.Equal(("4600", "2025-10", "2025-11-28"), (darf.Codigo, darf.Competencia, darf.Vencimento));
    }
}

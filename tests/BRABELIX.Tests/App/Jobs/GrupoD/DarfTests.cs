using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Contracts;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoD;

/// <summary>tela.darf: the DARF listed with code and due date; a late one gains its fine and interest.</summary>
public class DarfTests
{
    [AvaloniaFact]
    public void Darf_vencido_mostra_multa_de_20pct_e_juros_da_selic_mais_1pct()
    {
        var b = new BaseDoTeste();
        new GeradorDeDarf(b.Conn).Gerar(M13Codigo.rv_6015, 2025, 9, 1000m, null, 1000m);
        // A SELIC of 1% (one daily rate) in each month from the one after the due date to the one before today.
        var hoje = DateTime.Today;
        var meses = 0;
        for (var m = new DateTime(2025, 11, 1); m < new DateTime(hoje.Year, hoje.Month, 1); m = m.AddMonths(1), meses++)
            b.Conn.Execute("INSERT INTO cotacao_local(ativo_ref,data,valor,fonte,carimbo,criado_em) VALUES('SELIC',@d,'1','manual','t','t')",
                new { d = m.ToString("yyyy-MM-dd") });

        var vm = b.Abrir<DarfViewModel>("tela.darf");
        var linha = Assert.Single(vm.Darfs);
        Assert.Equal(("6015", "09/2025", "31/10/2025", "1.000,00"), (linha.Codigo, linha.CompetenciaFmt, linha.Vencimento, linha.ValorFmt));
        Assert.True(linha.EhVencido);
        Assert.Equal(20m, linha.Mora!.MultaPct);
        Assert.Equal(meses + 1m, linha.Mora.JurosPct);
        Assert.Contains("multa de cerca de 200,00", linha.MoraTxt);
    }
}

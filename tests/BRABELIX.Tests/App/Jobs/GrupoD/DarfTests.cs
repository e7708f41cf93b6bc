using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Contracts;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoD;

/// <summary>tela.darf: the DARF listed with code and due date; a late one gains its fine and interest.</summary>
public class DarfTests
{
    /// <summary>The service's yearly block: a SELIC of 1% (one daily rate) in every month of the year.</summary>
    private sealed class SelicDeUmPorCento : ITaxasDiariasFonte
    {
        public Task<BlocoTaxasDiarias> ObterAsync(string ano, CancellationToken ct = default) =>
            Task.FromResult(new BlocoTaxasDiarias(ano, false, 5000,
                Enumerable.Range(1, 12).Select(m => new TaxaDiariaItem("SELIC", $"{ano}-{m:D2}-01", "1", "BCB")).ToList()));
    }

    [AvaloniaFact]
    public void Darf_vencido_mostra_multa_de_20pct_e_juros_da_selic_buscada_mais_1pct()
    {
        var b = new BaseDoTeste();
        new GeradorDeDarf(b.Conn).Gerar(M13Codigo.rv_6015, 2025, 9, 1000m, null, 1000m);
        // «Atualizar tudo» fetches the SELIC for the unpaid DARF, with no indexed application in the base.
        new AplicacoesViewModel(b.Conn, fonteTaxas: new SelicDeUmPorCento()).AtualizarTaxasAsync().GetAwaiter().GetResult();

        var vm = b.Abrir<DarfViewModel>("tela.darf");
        var linha = Assert.Single(vm.Darfs);
        Assert.Equal(("6015", "09/2025", "31/10/2025", "1.000,00"), (linha.Codigo, linha.CompetenciaFmt, linha.Vencimento, linha.ValorFmt));
        Assert.True(linha.EhVencido);
        Assert.Equal(20m, linha.Mora!.MultaPct);
        // 1% for each month from November 2025 to the one before today, plus 1% for this month.
        var hoje = DateTime.Today;
        Assert.Equal((hoje.Year - 2025) * 12 + hoje.Month - 11 + 1m, linha.Mora.JurosPct);
        Assert.Contains("multa de cerca de 200,00", linha.MoraTxt);
    }
}

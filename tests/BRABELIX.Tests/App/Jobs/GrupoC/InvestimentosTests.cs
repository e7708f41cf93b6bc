/*
 * Sets up stock trades through the assets and operations screens, then checks the running figures
 * on the operations tree. It also checks a portfolio valued by quotes from a local cloud stub.
 * DuasAcoesCompradasEUmaVendida registers two tickers, buys both and sells part of one, and both
 * tests start from it. The portfolio test writes a quote snapshot to a temporary folder, starts
 * the stub server on it and opens the portfolio pointed at the server's URL.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Nuvem.Stub;
using Xunit;
using BRABELIX.Tests.App.Jobs.GrupoB;

namespace BRABELIX.Tests.App.Jobs.GrupoC;

/// <summary>tela.ativos, tela.operacoes and tela.carteira: stocks registered, bought and sold, and
/// the portfolio valued at the quotes the cloud brings.</summary>
public class InvestimentosTests
{
    /// <summary>
    /// The flag picks the sell command over the buy command; the form fields are the same for both.
    /// </summary>
    private static void Operar(OperacoesViewModel vm, string ticker, string data, string qtde, string preco, bool venda = false)
    {
        vm.NovoTicker = ticker; vm.NovaData = data; vm.NovaQtde = qtde; vm.NovoPreco = preco;
        (venda ? vm.RegistrarVendaCommand : vm.RegistrarCompraCommand).Execute(null);
    }

    private static OperacoesViewModel DuasAcoesCompradasEUmaVendida(BaseDoTeste b)
    {
        var ativos = b.Abrir<AtivosViewModel>("tela.ativos");
        foreach (var t in new[] { "PETR4", "VALE3" }) { ativos.Termo = t; ativos.CriarCommand.Execute(null); }
        // Creating a ticker that is already present is refused with a message.
        ativos.Termo = "PETR4"; ativos.CriarCommand.Execute(null);
        Assert.Equal("«PETR4» já está cadastrado.", ativos.Resultado);

        var vm = b.Abrir<OperacoesViewModel>("tela.operacoes");
        Operar(vm, "PETR4", "05/11/2026", "100", "30,00");
        Operar(vm, "VALE3", "06/11/2026", "50", "60,00");
        Operar(vm, "PETR4", "20/11/2026", "100", "34,00");
        Operar(vm, "PETR4", "10/12/2026", "60", "35,00", venda: true);
        Assert.StartsWith("Venda registrada: PETR4 · 60", vm.Resultado);
        return vm;
    }

    [AvaloniaFact]
    public void Compras_e_venda_levam_a_posicao_e_o_preco_medio_e_venda_maior_que_a_posicao_e_recusada()
    {
        var vm = DuasAcoesCompradasEUmaVendida(new BaseDoTeste());
        // Cells: Qtde, Preço, Custos, Total, Preço médio, Posição.
        var celulas = vm.Tronco.Linhas.Select(l => l.Celulas!).ToList();
        // Rows run in trade order across tickers, yet each shows its own ticker's figures. Row 2
        // is the second buy of the first ticker: (100 × 30 + 100 × 34) / 200 = 32, with 200 held.
        // The sale of 60 then leaves 140 at the same average.
        Assert.Equal(new[] { "32,00", "200" }, celulas[2].Skip(4));
        Assert.Equal(new[] { "32,00", "140" }, celulas[3].Skip(4));

        Operar(vm, "PETR4", "11/12/2026", "500", "36,00", venda: true);
        Assert.Contains("a venda de 500 supera a posição na data (140)", vm.Resultado);
        // The refused sale adds no row.
        Assert.Equal(4, vm.Tronco.Linhas.Count);
    }

    [AvaloniaFact]
    public async Task Carteira_avalia_as_posicoes_pelas_cotacoes_da_nuvem()
    {
        var b = new BaseDoTeste();
        DuasAcoesCompradasEUmaVendida(b);
        var dados = Path.Combine(Path.GetTempPath(), "brabelix-nuvem-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dados, "cotacoes"));
        // The snapshot covers five days ending today, so it holds recent quotes whatever day the
        // test runs.
        var dias = Enumerable.Range(0, 5).Select(d => DateTime.Today.AddDays(-d).ToString("yyyy-MM-dd"));
        File.WriteAllText(Path.Combine(dados, "cotacoes", "snapshot.json"), JsonSerializer.Serialize(dias.SelectMany(d => new[]
        {
            new { data = d, serie = "PETR4", valor = "38.00", fonte = "B3", coletadoEm = d + "T21:30:00Z" },
            new { data = d, serie = "VALE3", valor = "62.50", fonte = "B3", coletadoEm = d + "T21:30:00Z" },
        })));
        await using var nuvem = await ServidorDaNuvem.IniciarAsync(dados);

        var vm = b.Abrir<CarteiraViewModel>("tela.carteira", nuvem: nuvem.Url);
        // The cost is 140 × 32 + 50 × 60 = 4.480 + 3.000 = 7.480,00. The market value stays blank
        // until quotes are fetched.
        Assert.Equal("7.480,00", vm.TotalCustoFmt);
        Assert.Equal("—", vm.TotalMercadoFmt);
        var avisadas = new List<string?>();
        vm.PropertyChanged += (_, e) => avisadas.Add(e.PropertyName);
        await vm.AtualizarCommand.ExecuteAsync(null);
        // The footer's sync stamp is told to the screen, not left at «nunca sincronizadas».
        Assert.Contains(nameof(vm.CarimboSincronizacao), avisadas);
        Assert.StartsWith("Última sincronização:", vm.CarimboSincronizacao);

        var petr = vm.Linhas.Single(l => l.Ticker == "PETR4");
        Assert.Equal(("140", "32,00", "38,00", "5.320,00"), (petr.QuantidadeFmt, petr.PmFmt, petr.CotacaoFmt, petr.ValorMercadoFmt));
        Assert.Equal("3.125,00", vm.Linhas.Single(l => l.Ticker == "VALE3").ValorMercadoFmt);
        // 140 × 38 = 5.320 and 50 × 62,50 = 3.125 give 8.445,00; less the 7.480,00 cost, that
        // leaves 965,00.
        Assert.Equal(("8.445,00", "965,00"), (vm.TotalMercadoFmt, vm.TotalResultadoFmt));
    }
}

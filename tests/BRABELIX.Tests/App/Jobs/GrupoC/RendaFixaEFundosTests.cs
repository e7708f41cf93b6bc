/*
 * Covers the investments screen and the come-cotas screen. Helpers register investments and post
 * income events through the view model's fields and commands, and the tests check the formatted
 * totals and the half-year tax. One test reads fund share prices from a local cloud server started
 * over a temporary data folder. Another renders the row template alone to check that opened
 * details do not carry over to another investment.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.App.Views;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Nuvem.Stub;
using BRABELIX.Tests.App.Views;
using Xunit;
using BRABELIX.Tests.App.Jobs.GrupoB;

namespace BRABELIX.Tests.App.Jobs.GrupoC;

/// <summary>tela.aplicacoes and tela.come-cotas: a fixed-income application and funds, and the
/// half-yearly come-cotas of each fund by its fiscal term.</summary>
public class RendaFixaEFundosTests
{
    /// <summary>
    /// Sets every field of the new-investment form, with an empty fiscal term by default, before
    /// running the command, so no value from a previous call is left behind.
    /// </summary>
    private static void Cadastrar(AplicacoesViewModel vm, string classe, string nome, string valor, string data, string prazo = "")
    {
        vm.NovaClasse = classe; vm.NovoNome = nome; vm.NovoValor = valor; vm.NovaData = data; vm.NovoPrazoFiscal = prazo;
        vm.CadastrarCommand.Execute(null);
    }

    /// <summary>
    /// Looks the row up by name across all groups. Single fails if the name is missing or repeated.
    /// </summary>
    private static AplicacaoLinhaVM Linha(AplicacoesViewModel vm, string nome)
        => vm.Grupos.SelectMany(g => g.Itens).Single(l => l.Nome == nome);

    /// <summary>
    /// Selects the row's investment first, so the income event of the given amount and date is
    /// posted to it.
    /// </summary>
    private static void Render(AplicacoesViewModel vm, string nome, string valor, string data)
    {
        vm.Escolhida = Linha(vm, nome).Id;
        vm.EventoTipo = "rendimento"; vm.EventoValor = valor; vm.EventoData = data;
        vm.LancarEventoCommand.Execute(null);
    }

    [AvaloniaFact]
    public void Cdb_e_fundo_cadastrados_e_o_come_cotas_do_semestre_pela_aliquota_do_prazo()
    {
        var b = new BaseDoTeste();
        var vm = b.Abrir<AplicacoesViewModel>("tela.aplicacoes");
        Cadastrar(vm, "rf", "CDB Banco Azul 2028", "10.000,00", "01/07/2026");
        Assert.StartsWith("«CDB Banco Azul 2028» cadastrada com 10.000,00", vm.Resultado);
        Cadastrar(vm, "fundo", "Fundo Sem Prazo", "5.000,00", "02/01/2026");
        // A fund without a fiscal term is refused, which is why three investments, not four, end
        // up listed.
        Assert.StartsWith("Fundo precisa do prazo fiscal", vm.Resultado);
        Cadastrar(vm, "fundo", "Fundo Longo", "20.000,00", "02/01/2026", "longo");
        Cadastrar(vm, "fundo", "Fundo Curto", "5.000,00", "02/01/2026", "curto");
        Assert.Equal(3, vm.Grupos.Sum(g => g.Itens.Count));

        Render(vm, "Fundo Longo", "800,00", "30/09/2026");
        Render(vm, "Fundo Curto", "500,00", "30/09/2026");
        Assert.Equal(("20.000,00", "20.800,00", "800,00"),
            (Linha(vm, "Fundo Longo").AplicadoFmt, Linha(vm, "Fundo Longo").SaldoFmt, Linha(vm, "Fundo Longo").RendimentoFmt));

        var cc = b.Abrir<ComeCotasViewModel>("tela.come-cotas");
        // Works out the second half of the year, which includes the income posted above. 800,00 ×
        // 15% = 120,00 and 500,00 × 20% = 100,00, so 220,00 in all.
        cc.ApurarSemestre(2026, 2);
        // Long-term funds lose 15% of the semester's income, short-term ones 20%.
        Assert.Equal("120,00", cc.Fundos.Single(f => f.Nome == "Fundo Longo").ImpostoFmt);
        Assert.Equal("100,00", cc.Fundos.Single(f => f.Nome == "Fundo Curto").ImpostoFmt);
        Assert.Equal("220,00", cc.ImpostoTotalFmt);
        cc.GravarSemestreCommand.Execute(null);
        // Only the two funds yield an entry, one each; the fixed-income investment yields none.
        Assert.StartsWith("2 lançamentos de come-cotas gravados", cc.ResultadoGravar);
    }

    [AvaloniaFact]
    public async Task Sem_rendimento_lancado_o_come_cotas_sai_pela_cota_da_cvm_do_fundo_do_catalogo()
    {
        var b = new BaseDoTeste();
        // A catalogue fund identified by its tax number and an empty subclass, with no income
        // posted, so the tax can come only from share prices.
        new AplicacaoFinanceiraRepository(b.Conn).Inserir(AplicacaoFinanceira.Nova("fundo", "fundo_aberto", "Fundo RF do catálogo",
            10_000m, "2026-01-02", prazoFiscal: "longo") with { Cnpj = "12345678000199", Subclasse = "" });
        var dados = Path.Combine(Path.GetTempPath(), "brabelix-nuvem-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dados, "serie"));
        // Gives share prices at the application date and at each half-year's end as the JSON
        // series the server reads from its folder. 10.000,00 bought at 10,00 means 1.000 shares.
        var cotas = new Dictionary<string, string> { ["2026-01-02"] = "10.000000", ["2026-05-29"] = "10.300000", ["2026-11-30"] = "10.600000" };
        File.WriteAllText(Path.Combine(dados, "serie", "cotas-fundo.json"), JsonSerializer.Serialize(
            cotas.Select(c => new { data = c.Key, cnpj = "12345678000199", subclasse = "", cota = c.Value })));
        // The server is disposed when the test ends. Its URL is handed to the screen as it opens.
        await using var nuvem = await ServidorDaNuvem.IniciarAsync(dados);

        var cc = b.Abrir<ComeCotasViewModel>("tela.come-cotas", nuvem: nuvem.Url);
        cc.Ano = 2026; cc.Semestre = 2;
        await cc.BuscarCotasAsync();
        // 1.000 shares × (10,60 − 10,30) = 300,00 of income in the semester; 15% for a long-term fund.
        var fundo = Assert.Single(cc.Fundos);
        Assert.Equal(("300,00", "45,00"), (fundo.RendimentoFmt, fundo.ImpostoFmt));
    }

    [AvaloniaFact]
    public void Detalhes_abertos_numa_aplicacao_nao_ficam_abertos_quando_o_modelo_da_linha_mostra_outra()
    {
        var b = new BaseDoTeste();
        var vm = b.Abrir<AplicacoesViewModel>("tela.aplicacoes");
        Cadastrar(vm, "rf", "CDB Banco Azul 2028", "10.000,00", "01/07/2026");
        Cadastrar(vm, "rf", "CDB Banco Verde 2029", "5.000,00", "01/07/2026");
        // One presenter of the row template, as a list hands it one investment and then another.
        var linha = new ContentControl { ContentTemplate = AplicacoesView.ModeloDaLinha, Content = Linha(vm, "CDB Banco Azul 2028") };
        var janela = new Window { Width = 1400, Height = 900, Content = linha };
        janela.Show();
        T Na<T>(string id) where T : Control => janela.Controle<T>(id);

        // Opening the details shows the block for the first investment.
        Na<ToggleButton>("apl-linha-detalhes").IsChecked = true;
        Assert.True(Na<Border>("apl-linha-bloco").IsVisible);
        // Swapping the content reuses the same presenter. The block now holds the second
        // investment, yet it must start closed.
        linha.Content = Linha(vm, "CDB Banco Verde 2029");
        Assert.Equal("CDB Banco Verde 2029", ((AplicacaoLinhaVM)Na<Border>("apl-linha-bloco").DataContext!).Nome);
        Assert.False(Na<Border>("apl-linha-bloco").IsVisible);
    }
}

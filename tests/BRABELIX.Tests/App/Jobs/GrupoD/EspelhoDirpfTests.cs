/*
 * A headless test seeds a recorded November carnê-leão and generates the DIRPF mirror, first for a
 * refused year and then for 2026. In 2026 the account appears in Bens e Direitos and the month in
 * the ficha for income received from individuals.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoD;

/// <summary>tela.espelho-dirpf: the declaration's mirror built from the base.</summary>
public class EspelhoDirpfTests
{
    [AvaloniaFact]
    public void Conta_e_carne_gravado_aparecem_nas_fichas_do_ano()
    {
        var b = new BaseDoTeste();
        CarneTests.AnaComServicoEmNovembro(b);
        CarneTests.GravarNovembro(b);
        var vm = b.Abrir<EspelhoDirpfViewModel>("tela.espelho-dirpf");

        // A refused year leaves its reason in RecusaDoAno, while an accepted year leaves it empty.
        vm.Gerar(1990);
        Assert.EndsWith("O Espelho não foi gerado.", vm.RecusaDoAno);

        vm.Gerar(2026);
        Assert.Equal("", vm.RecusaDoAno);
        var bens = vm.Fichas.Single(f => f.F.Nome == "Bens e Direitos").F;
        Assert.Equal(8000m, bens.Total);
        // Matched by prefix because the ficha's name continues past this text; its single line is
        // the month, with the computed carnê-leão in its detail.
        var pf = vm.Fichas.Single(f => f.F.Nome.StartsWith("Rendimentos Tributáveis Recebidos de Pessoa Física")).F;
        var linha = Assert.Single(pf.Linhas);
        Assert.Equal(("11/2026", 8000m), (linha.Descricao, linha.Valor));
        Assert.Contains("carnê-leão apurado 1.124,29", linha.Detalhe);
    }
}

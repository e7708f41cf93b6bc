/*
 * Two headless Avalonia tests open help screens through the BaseDoTeste helper and check their
 * view models' lists: the shortcuts against the top menu's domains, and the about screen's
 * product, version, open base and sources.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoA;

/// <summary>app.atalhos and app.sobre: the lists the Ajuda menu shows.</summary>
public class AjudaTests
{
    [AvaloniaFact]
    public void Atalhos_listam_uma_letra_distinta_para_cada_menu_do_alto()
    {
        var b = new BaseDoTeste();
        var vm = b.Abrir<AtalhosViewModel>("app.atalhos");

        // Only items whose keys start with "Alt + " count; any other shortcut in that group is
        // left out.
        var doMenu = vm.Grupos.Single(g => g.Titulo == "Menu superior").Itens
            .Where(a => a.Teclas.StartsWith("Alt + ")).ToList();
        var menus = MenuPrincipal.Dominios.Select(d => d.Titulo).ToList();
        Assert.Equal(menus.Count, doMenu.Count);
        Assert.Contains(doMenu, a => a.Teclas == "Alt + C" && a.OQueFaz == "Abre o menu «Cadastros»");
        // With the count check this proves one distinct letter per menu: two menus both on "Alt +
        // C" would pass the count but fail here.
        Assert.Equal(doMenu.Count, doMenu.Select(a => a.Teclas).Distinct().Count());
        Assert.Contains(vm.Grupos, g => g.Titulo == "Ajuda" && g.Itens.Any(a => a.Teclas == "F1"));
    }

    [AvaloniaFact]
    public void Sobre_mostra_a_versao_a_base_aberta_e_as_fontes()
    {
        var b = new BaseDoTeste();
        var vm = b.Abrir<SobreViewModel>("app.sobre");

        Assert.StartsWith("BRABELIX", vm.Produto);
        Assert.False(string.IsNullOrWhiteSpace(vm.Versao));
        Assert.Equal(Path.Combine(b.Pasta, "base.db3"), vm.BaseAberta);
        Assert.Contains(vm.Fontes, f => f.Instituicao == "Banco Central do Brasil");
        Assert.All(vm.Fontes, f => Assert.False(string.IsNullOrWhiteSpace(f.Atribuicao)));
    }
}

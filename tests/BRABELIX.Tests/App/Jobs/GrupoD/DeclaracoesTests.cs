using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoD;

/// <summary>tela.declaracoes: the declarations per person and year.</summary>
public class DeclaracoesTests
{
    [AvaloniaFact]
    public void Ano_fora_da_faixa_e_recusado_e_o_do_ano_entra_na_lista_da_pessoa()
    {
        var b = new BaseDoTeste();
        var ana = new PessoaRepository(b.Conn).Inserir(Pessoa.Nova("Ana Souza", "52998224725")).Id;
        new UnidadeDeclaratoriaRepository(b.Conn).Inserir(UnidadeDeclaratoria.DePessoa(ana, "Ana Souza", "2026-01-01"));
        var vm = b.Abrir<DeclaracoesViewModel>("tela.declaracoes");

        vm.Ano = 1990;
        Assert.Null(vm.Criar());
        Assert.Contains("«1990» não é um ano-calendário", vm.Resultado);
        Assert.Empty(vm.Declaracoes);

        vm.Ano = DateTime.Today.Year;
        Assert.NotNull(vm.Criar());
        var linha = Assert.Single(vm.Declaracoes);
        Assert.Equal((DateTime.Today.Year, "Ana Souza"), (linha.Ano, linha.Declarante));
    }
}

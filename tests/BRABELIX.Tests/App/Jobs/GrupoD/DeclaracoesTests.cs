/*
 * Two headless tests cover declarations and dependency links. The first registers a person with
 * her declaring unit. It checks that the declarations screen refuses an out-of-range year without
 * adding anything, and that it accepts the current year and lists it under her name. The second
 * builds a chain in which the holder of a link later becomes a dependent herself. It then checks
 * that each of three year-based changes to the first link throws and leaves that link open as it
 * was.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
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
        // The declaring unit for Ana is what the created declaration is listed under, as the
        // Declarante check below shows.
        new UnidadeDeclaratoriaRepository(b.Conn).Inserir(UnidadeDeclaratoria.DePessoa(ana, "Ana Souza", "2026-01-01"));
        var vm = b.Abrir<DeclaracoesViewModel>("tela.declaracoes");

        vm.Ano = 1990;
        // On refusal Criar returns null and writes the reason to Resultado, and Declaracoes stays
        // empty.
        Assert.Null(vm.Criar());
        Assert.Contains("«1990» não é um ano-calendário", vm.Resultado);
        Assert.Empty(vm.Declaracoes);

        vm.Ano = DateTime.Today.Year;
        Assert.NotNull(vm.Criar());
        var linha = Assert.Single(vm.Declaracoes);
        Assert.Equal((DateTime.Today.Year, "Ana Souza"), (linha.Ano, linha.Declarante));
    }

    [AvaloniaFact]
    public void Mudanca_no_vinculo_recusada_na_reabertura_deixa_o_periodo_aberto_como_estava()
    {
        var b = new BaseDoTeste();
        var pessoas = new PessoaRepository(b.Conn);
        var (filho, mae, avo, tia) = (pessoas.Inserir(Pessoa.Nova("Filho")).Id, pessoas.Inserir(Pessoa.Nova("Mãe")).Id,
            pessoas.Inserir(Pessoa.Nova("Avó")).Id, pessoas.Inserir(Pessoa.Nova("Tia")).Id);
        var svc = new VinculoDependenciaService(b.Conn);
        // Filho has been Mãe's dependent since 2020 with the fiscal mark set.
        var vinculo = svc.Abrir(filho, mae, "2020-01-01", fiscal: true);
        // The holder later became a dependent herself, so no period with her can open after 2022.
        svc.Abrir(mae, avo, "2022-01-01", fiscal: true);

        // Each refused change is followed by the same check: the link keeps its id and a null
        // VigenteAte, so a failed change leaves no partial closing behind.
        Assert.Throws<InvalidOperationException>(() => svc.TirarDoAno(filho, mae, 2023, out _));
        Assert.Equal((vinculo, (string?)null), svc.DoDependente(filho).Select(v => (v.Id, v.VigenteAte)).Single());
        Assert.Throws<InvalidOperationException>(() => svc.TrocarDeTitularNoAno(filho, tia, 2023));
        Assert.Equal((vinculo, (string?)null), svc.DoDependente(filho).Select(v => (v.Id, v.VigenteAte)).Single());
        // Changing the fiscal mark from 2023 is refused as well, like removing the dependent from
        // the year or moving him to another holder.
        Assert.Throws<InvalidOperationException>(() => svc.MudarMarcaFiscal(vinculo, false, "2023-01-01"));
        Assert.Equal((vinculo, (string?)null), svc.DoDependente(filho).Select(v => (v.Id, v.VigenteAte)).Single());
    }
}

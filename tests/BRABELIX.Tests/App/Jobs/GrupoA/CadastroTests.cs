/*
 * Drives the register screens through their view models, setting properties and running commands
 * in the order a person would on screen. Each test gets a new migrated base from BaseDoTeste and
 * opens its screen by route through the Navegador. The assertions mostly read the screen's own
 * collections and message text. One test queries the stored entry directly to see what an applied
 * rule changed. The rules and institutions tests create neither a category with "academia" in its
 * label nor any institution, so they depend on such data already being in the new base.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Tests.App.Jobs.GrupoB;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoA;

/// <summary>
/// The register screens of Cadastros, each opened by its route on a new base: two items added,
/// one edited, one deleted, and an empty name refused with its message.
/// </summary>
public class CadastroTests
{
    [AvaloniaFact]
    public void Pessoas_criar_editar_e_excluir_com_nome_vazio_recusado()
    {
        var b = new BaseDoTeste();
        var vm = b.Abrir<PessoasViewModel>("tela.pessoas");

        // Running create while the name is still empty is the refusal case. The message is
        // compared exactly, so changing its wording in the view model breaks this assertion.
        vm.CriarCommand.Execute(null);
        Assert.Equal("Informe o nome.", vm.Resultado);

        vm.Nome = "Ana Souza"; vm.CriarCommand.Execute(null);
        vm.Nome = "Bruno Souza"; vm.CriarCommand.Execute(null);
        Assert.Equal(2, vm.Pessoas.Count);

        // An item must be selected before EditarCommand. The new name is only stored when
        // SalvarEdicaoCommand runs after it.
        vm.Selecionada = vm.Pessoas.Single(p => p.Nome == "Ana Souza");
        vm.EditarCommand.Execute(null);
        vm.Nome = "Ana Souza Lima";
        vm.SalvarEdicaoCommand.Execute(null);
        Assert.Contains("alterada", vm.Resultado);

        vm.Selecionada = vm.Pessoas.Single(p => p.Nome == "Bruno Souza");
        vm.ExcluirCommand.Execute(null);           // pede a confirmação
        // The second run on the same selection is the confirmed deletion. Without it the list
        // would still hold both people, and the final assertion expects only the renamed one.
        vm.ExcluirCommand.Execute(null);
        Assert.Equal(new[] { "Ana Souza Lima" }, vm.Pessoas.Select(p => p.Nome));
    }

    [AvaloniaFact]
    public void Contas_criar_editar_e_excluir_sem_oferecer_ligar_a_conta_excluida()
    {
        var b = new BaseDoTeste();
        var pessoa = new PessoaRepository(b.Conn).Inserir(Pessoa.Nova("Ana"));
        // The person is inserted straight through the repository and chosen in the SelecaoDePessoa
        // service before the route opens, so the accounts screen opens with a person in context.
        BRABELIX.App.App.Services.GetRequiredService<SelecaoDePessoa>().Definir(pessoa.Id, "Ana");
        var vm = b.Abrir<ContasViewModel>("tela.contas");

        // CriarDoFormulario serves both cases: with no edit started it creates, and after
        // ComecarEdicao it saves the edit, as the rename below shows.
        vm.CriarDoFormulario();
        Assert.Equal("Informe o nome da conta.", vm.Resultado);

        vm.NovoNome = "Conta Itau"; vm.CriarDoFormulario();
        vm.NovoNome = "Poupanca Caixa"; vm.CriarDoFormulario();
        Assert.Equal(2, vm.Contas.Count);
        // UltimaCriada follows the most recent creation. After two creations it is the second
        // account, and once that account is deleted it becomes null.
        Assert.Equal("Poupanca Caixa", vm.UltimaCriada?.Conta.Nome);

        // ComecarEdicao switches the form to edit mode. Because of that, the next
        // CriarDoFormulario renames this account instead of adding a third one.
        vm.ComecarEdicao(vm.Contas.Single(l => l.Conta.Nome == "Conta Itau"));
        vm.NovoNome = "Conta Salario";
        vm.CriarDoFormulario();
        Assert.Contains(vm.Contas, l => l.Conta.Nome == "Conta Salario");

        var poupanca = vm.Contas.Single(l => l.Conta.Nome == "Poupanca Caixa");
        vm.ExcluirCommand.Execute(poupanca);       // pede a confirmação na linha
        // Deleting takes two calls on the same row: ExcluirCommand asks for confirmation and
        // ConfirmarExcluirCommand with that row removes it.
        vm.ConfirmarExcluirCommand.Execute(poupanca);
        Assert.Contains("excluída", vm.Resultado);
        Assert.Equal(new[] { "Conta Salario" }, vm.Contas.Select(l => l.Conta.Nome));
        Assert.Null(vm.UltimaCriada);
    }

    [AvaloniaFact]
    public void Conta_oculta_em_dolar_sem_cotacao_fica_fora_do_total_sem_derrubar_a_arvore()
    {
        var b = new BaseDoTeste();
        var usd = new ContaRepository(b.Conn).Inserir(Conta.Nova("Conta US", "corrente", "USD", "Avenue")).Id;
        // The hidden flag is set by direct SQL. No exchange rate is stored for USD in this new
        // base.
        b.Conn.Execute("UPDATE conta SET oculta=1 WHERE id=@usd", new { usd });

        // The tree is projected for today's date. The single top node must total zero in BRL: the
        // hidden dollar account without a rate is left out of the sum, and the projection does not
        // throw.
        var arvore = ArvoreDoPatrimonio.Projetar(b.Conn, DateTime.Today.ToString("yyyy-MM-dd"));
        Assert.Equal(0m, Assert.Single(arvore).TotalBrl);
    }

    [AvaloniaFact]
    public void Categorias_criar_renomear_e_excluir_com_nome_vazio_recusado()
    {
        var b = new BaseDoTeste();
        var vm = b.Abrir<CategoriasViewModel>("tela.categorias");
        // Finds a top-level (Nivel 1) category by name in the selectable list. Single throws
        // unless exactly one entry matches.
        CategoriaNo No(string nome) => vm.TodasParaSelecao.Single(c => c.No.Nome == nome && c.No.Nivel == 1).No;

        vm.CriarCommand.Execute(null);
        Assert.Equal("Digite o nome da categoria.", vm.Resultado);

        vm.Nome = "Pets"; vm.CriarCommand.Execute(null);
        // The selection is cleared so that the second category is also created with no category
        // selected, like the first.
        vm.Selecionada = null;
        vm.Nome = "Hobbies"; vm.CriarCommand.Execute(null);

        vm.Selecionada = No("Hobbies");
        // A category just created carries SemTratamento as its treatment.
        Assert.Equal(CategoriasViewModel.SemTratamento, vm.Tratamento);
        vm.Nome = "Hobbies e jogos";
        vm.RenomearCommand.Execute(null);
        Assert.Contains("agora se chama", vm.Resultado);

        vm.Selecionada = No("Pets");
        vm.ExcluirCommand.Execute(null);
        Assert.Contains("excluída", vm.Resultado);
        // After the rename and the delete, no level-1 category keeps either original name. The
        // pattern "is \"Pets\" or \"Hobbies\"" applies to Nome only.
        Assert.DoesNotContain(vm.TodasParaSelecao, c => c.No.Nivel == 1 && c.No.Nome is "Pets" or "Hobbies");
        Assert.Contains(vm.TodasParaSelecao, c => c.No.Nome == "Hobbies e jogos");
    }

    [AvaloniaFact]
    public void Regras_criar_editar_apagar_e_a_regra_categoriza_o_lancamento_que_casa()
    {
        var b = new BaseDoTeste();
        var conta = b.Conta("Corrente");
        // The entry's description contains the text the first rule looks for. Its Id is kept so
        // its stored category and description can be read back at the end.
        var lanc = new LancamentoRepository(b.Conn).Inserir(Lancamento.Novo(conta, "2026-12-06", -40m, descricao: "XPTO LOJA 77")).Id;
        var vm = b.Abrir<RegrasDeCategoriaViewModel>("tela.regras-categoria");
        var categoria = vm.Categorias.First(c => c.Rotulo.Contains("academia"));

        vm.CriarCommand.Execute(null);
        Assert.Equal("Escreva o texto da descrição que a regra procura.", vm.ResultadoDaCriacao);

        vm.OperadorEscolhido = vm.Operadores.Single(o => o.Codigo == "contem");
        vm.CategoriaNova = categoria;
        vm.TextoNovo = "XPTO"; vm.CriarCommand.Execute(null);
        vm.TextoNovo = "PADARIA"; vm.CriarCommand.Execute(null);
        Assert.Equal(2, vm.Regras.Count);

        // EditarDaLinhaCommand takes a rule Id and loads that rule into the creation form. The
        // following CriarCommand therefore saves the edit with NomeNovo instead of adding a third
        // rule.
        vm.EditarDaLinhaCommand.Execute(vm.Regras.Single(r => r.Chave == "XPTO").Id);
        vm.NomeNovo = "Loja XPTO";
        vm.CriarCommand.Execute(null);
        vm.ApagarDaLinhaCommand.Execute(vm.Regras.Single(r => r.Chave == "PADARIA").Id);
        Assert.Equal(new[] { "XPTO" }, vm.Regras.Select(r => r.Chave));

        // The preview runs before applying, in the order the screen offers the two steps.
        vm.VerPreviaCommand.Execute(null);
        vm.AplicarCommand.Execute(null);
        Assert.StartsWith("1 lançamento sem categoria ganhou categoria", vm.ResultadoDaAplicacao);
        // Reads the entry straight from the table. The rule must have set the chosen category and
        // also replaced the description with the rule's name.
        var (cat, desc) = b.Conn.QuerySingle<(long, string)>(
            "SELECT categoria_id, descricao FROM lancamento WHERE id=@lanc", new { lanc });
        Assert.Equal(categoria.Id, cat);
        Assert.Equal("Loja XPTO", desc);
    }

    [AvaloniaFact]
    public void Instituicoes_lista_do_banco_central_e_busca_sem_acento()
    {
        var b = new BaseDoTeste();
        var vm = b.Abrir<InstituicoesViewModel>("tela.instituicoes");
        Assert.True(vm.Total > 0);

        // The filter is typed without an accent yet must match names beginning with the accented
        // form.
        vm.Filtro = "itau";
        Assert.Contains(vm.Linhas, i => i.NomeCurto.StartsWith("ITAÚ"));
        Assert.Contains("com «itau»", vm.Resumo);

        // A filter that matches nothing sets Vazio and changes the summary text.
        vm.Filtro = "zzz-nenhum";
        Assert.True(vm.Vazio);
        Assert.StartsWith("Nenhuma instituição", vm.Resumo);
    }
}

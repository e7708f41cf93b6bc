/*
 * Round-trips each repository through a fresh migrated database: accounts and entries, user
 * categories and their treatment, assets with trades feeding the position service, goods with
 * their cost policy, DARFs with carry-over and payments, and goal allocations. Several tests also
 * run SQL straight through Dapper to show that the schema refuses values the repositories refuse.
 */
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.Data;

public class RepositoriosTests
{
    [Fact]
    public void Conta_e_lancamento_vao_e_voltam()
    {
        using var b = new BaseTemporaria();
        var contas = new ContaRepository(b.Conn);
        // Only Agencia and Numero are set by the with-expression, and the read-back shows the
        // currency defaulting to BRL.
        var conta = contas.Inserir(Conta.Nova("Corrente BTG", "corrente", instituicao: "BTG") with { Agencia = "0001", Numero = "12345-6" });
        var lida = contas.Obter(conta.Id)!;
        Assert.Equal(("Corrente BTG", "corrente", "BRL", "0001", "12345-6"), (lida.Nome, lida.Tipo, lida.Moeda, lida.Agencia, lida.Numero));

        // The category is found by its code in the seeded tree, so the test relies on the
        // migrations having inserted it.
        var mercado = b.Conn.ExecuteScalar<long>("SELECT id FROM categoria WHERE codigo='V2-02-01-01'");
        var lancamentos = new LancamentoRepository(b.Conn);
        var l = lancamentos.Inserir(Lancamento.Novo(conta.Id, "2025-03-10", -123.45m, mercado, "SUPERMERCADO X"));
        var volta = lancamentos.Obter(l.Id)!;
        Assert.Equal((-123.45m, mercado, "SUPERMERCADO X", "2025-03-10"), (volta.Valor, volta.CategoriaId, volta.Descricao, volta.Data));
        // The period 1–31 March contains the entry dated 10 March, and April returns none, so the
        // filter works on the entry date.
        Assert.Single(lancamentos.PorContaEPeriodo(conta.Id, "2025-03-01", "2025-03-31"));
        Assert.Empty(lancamentos.PorContaEPeriodo(conta.Id, "2025-04-01", "2025-04-30"));
    }

    [Fact]
    public void Categoria_do_usuario_entra_na_arvore_e_o_tratamento_so_aceita_o_vocabulario()
    {
        using var b = new BaseTemporaria();
        var categorias = new CategoriaRepository(b.Conn);
        var pai = categorias.Listar().Single(c => c.Codigo == "V2-02-01");
        var nova = categorias.Inserir(Categoria.Nova("feira orgânica", "despesa", pai.Id));
        Assert.Equal(("feira orgânica", pai.Id, "despesa"), (categorias.Obter(nova.Id)!.Nome, categorias.Obter(nova.Id)!.PaiId, categorias.Obter(nova.Id)!.Natureza));

        // An unknown treatment is refused with ArgumentException, while isento is accepted and
        // read back.
        Assert.Throws<ArgumentException>(() => categorias.DefinirTratamento(nova.Id, "inventado"));
        categorias.DefinirTratamento(nova.Id, "isento");
        Assert.Equal("isento", categorias.Obter(nova.Id)!.Tratamento);
        // A cerca da base recusa o que o repositório recusa.
        Assert.ThrowsAny<Microsoft.Data.Sqlite.SqliteException>(() =>
            b.Conn.Execute("UPDATE categoria SET tratamento='inventado' WHERE id=@id", new { id = nova.Id }));
    }

    [Fact]
    public void Ativo_e_operacoes_dao_a_posicao_com_o_preco_medio()
    {
        using var b = new BaseTemporaria();
        var ativo = new AtivoRepository(b.Conn).Inserir(Ativo.Novo("PETR4", "acao"));
        var ops = new OperacaoRepository(b.Conn);
        // Worked average: 100 bought at 10 plus 5 in costs is 1005, or 10.05 each. The sale of 40
        // leaves 60 units at that same average, as asserted below.
        ops.Inserir(Operacao.Nova(ativo.Id, "compra", "2025-01-10", 100, 10m, custos: 5m));
        ops.Inserir(Operacao.Nova(ativo.Id, "venda", "2025-02-10", 40, 12m));

        var p = new PosicaoService(b.Conn).Posicao(ativo.Id, "2025-12-31");

        Assert.Equal((60m, 10.05m), (p.Quantidade, p.PrecoMedio));
        Assert.Equal("PETR4", new AtivoRepository(b.Conn).PorTicker("PETR4").Ticker);
        // Only 60 units remain, so a sale of 100 overdraws. The lambda wraps both the insert and
        // the position query, so the exception may come from either call.
        Assert.Throws<PosicaoInsuficienteException>(() =>
        {
            ops.Inserir(Operacao.Nova(ativo.Id, "venda", "2025-03-10", 100, 12m));
            new PosicaoService(b.Conn).Posicao(ativo.Id, "2025-12-31");
        });
    }

    [Fact]
    public void Bem_guarda_o_grupo_e_a_politica_de_custo()
    {
        using var b = new BaseTemporaria();
        var bens = new BemRepository(b.Conn);
        var bem = bens.Inserir(Bem.Novo("Apartamento Rua A", "2020-01-10", "imovel"));
        Assert.Equal(("Apartamento Rua A", "imovel", "ativo"), (bens.Obter(bem.Id)!.Descricao, bens.Obter(bem.Id)!.GrupoDirpf, bens.Obter(bem.Id)!.Situacao));
        // A new good reads back with the TotalPago policy and situacao ativo until DefinirPolitica
        // changes the policy.
        Assert.Equal(PoliticaCusto.TotalPago, bens.ObterPolitica(bem.Id));

        bens.DefinirPolitica(bem.Id, PoliticaCusto.Conservador);

        Assert.Equal(PoliticaCusto.Conservador, bens.ObterPolitica(bem.Id));
        // The schema refuses a DIRPF group outside its list even when the repository is bypassed.
        Assert.ThrowsAny<Microsoft.Data.Sqlite.SqliteException>(() =>
            b.Conn.Execute("UPDATE bem SET grupo_dirpf='barco' WHERE id=@id", new { id = bem.Id }));
    }

    [Fact]
    public void Darf_abaixo_do_piso_soma_no_do_mes_seguinte_e_o_pagamento_confere_o_total()
    {
        using var b = new BaseTemporaria();
        var darfs = new DarfRepository(b.Conn);
        // StatusPara sets the status from the amount alone, and 6 is read back as abaixo_minimo.
        var pequeno = darfs.Inserir(new Darf(0, "6015", "2025-01", 6m, "2025-02-28", DarfRepository.StatusPara(6m), ""));
        var seguinte = darfs.Inserir(new Darf(0, "6015", "2025-02", 20m, "2025-03-31", DarfRepository.StatusPara(20m), ""));

        Assert.Equal("abaixo_minimo", darfs.Obter(pequeno.Id)!.Status);
        var aRecolher = darfs.Obter(seguinte.Id)!;
        // The January 6 is carried into February, so 20 + 6 = 26 is to be collected.
        Assert.Equal(("a_recolher", 26m), (aRecolher.Status, aRecolher.TotalARecolher));

        // Paying 20 of 26 leaves the DARF partly paid, and a payment of 26 marks it paid.
        darfs.RegistrarPagamento(seguinte.Id, 20m);
        Assert.Equal("pago_parcial", darfs.Obter(seguinte.Id)!.Status);
        darfs.RegistrarPagamento(seguinte.Id, 26m);
        Assert.Equal("pago", darfs.Obter(seguinte.Id)!.Status);
    }

    [Fact]
    public void Meta_guarda_o_valor_alocado_de_uma_aplicacao()
    {
        using var b = new BaseTemporaria();
        var aplicacao = new AplicacaoFinanceiraRepository(b.Conn).Inserir(AplicacaoFinanceira.Nova("rf", "cdb", "CDB X", 10_000m, "2025-01-02"));
        var meta = new MetaRepository(b.Conn).Inserir(Meta.Nova("Viagem", 12_000m, "2025-01-02", horizonte: "curto"));

        // Allocates 3,000 of the 10,000 investment to the 12,000 goal.
        var alocada = new MetaService(b.Conn).Alocar(meta.Id, aplicacao.Id, 3_000m, "2025-02-03");

        // The allocated amount is read as text and holds 3000 with no decimal places.
        Assert.Equal("3000", b.Conn.ExecuteScalar<string>("SELECT valor FROM meta_alocacao WHERE id=@Id", new { alocada.Id }));
    }
}

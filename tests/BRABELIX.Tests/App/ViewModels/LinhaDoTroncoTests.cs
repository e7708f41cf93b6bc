using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Xunit;

namespace BRABELIX.Tests.App.ViewModels;

/// <summary>
/// A statement row as the trunk shows it (the card's statement and the account's): the amounts in
/// their columns, the category of a split entry, and which rows count as «sem categoria» (the
/// filter and the batch categorization rest on it).
/// </summary>
public class LinhaDoTroncoTests
{
    private static readonly IReadOnlyDictionary<long, string> Categorias = new Dictionary<long, string>
    {
        [10] = "Mercado", [11] = "Farmácia ", [12] = "Padaria",
    };

    private static readonly IReadOnlyDictionary<long, IReadOnlyList<ParteDoLancamento>> SemPartes =
        new Dictionary<long, IReadOnlyList<ParteDoLancamento>>();

    private static Lancamento Lanc(long id, decimal valor, long? categoria = null, long? transferencia = null, string? idExterno = null)
        => new(id, 1, "2026-03-15", valor, categoria, "Compra", transferencia, null, "2026-03-15", IdExterno: idExterno);

    [Fact]
    public void A_saida_vai_positiva_na_coluna_das_saidas_e_a_entrada_na_das_entradas()
    {
        var saida = new LinhaDoTronco(new LinhaExtrato(Lanc(1, -1234.5m, 10), -1234.5m), Categorias, SemPartes);
        Assert.Equal("1.234,50", saida.Saidas);
        Assert.Equal("", saida.Entrada);
        Assert.Equal("-1.234,50", saida.Saldo);
        Assert.Equal("15/03/2026", saida.DataFmt);
        Assert.Equal("Mercado", saida.Categoria);
        Assert.False(saida.SemCategoria);

        var entrada = new LinhaDoTronco(new LinhaExtrato(Lanc(2, 80m, 12), 80m), Categorias, SemPartes);
        Assert.Equal("", entrada.Saidas);
        Assert.Equal("80,00", entrada.Entrada);
    }

    [Fact]
    public void Sem_categoria_so_a_linha_sem_categoria_que_nao_e_transferencia_nem_dividida()
    {
        Assert.True(new LinhaDoTronco(new LinhaExtrato(Lanc(1, -10m), 0m), Categorias, SemPartes).SemCategoria);

        var transferencia = new LinhaDoTronco(new LinhaExtrato(Lanc(2, -10m, transferencia: 7), 0m), Categorias, SemPartes);
        Assert.False(transferencia.SemCategoria);
        Assert.True(transferencia.EhTransferencia);
        Assert.Equal("Transferência", transferencia.Operacao);

        var partes = new Dictionary<long, IReadOnlyList<ParteDoLancamento>>
        {
            [3] = new[]
            {
                new ParteDoLancamento(1, 3, 1, -6m, 10, null),
                new ParteDoLancamento(2, 3, 2, -4m, 11, null),
            },
        };
        var dividida = new LinhaDoTronco(new LinhaExtrato(Lanc(3, -10m), 0m), Categorias, partes);
        Assert.False(dividida.SemCategoria);
        Assert.Equal("Mercado + Farmácia", dividida.Categoria);
    }

    [Fact]
    public void A_parcela_da_compra_vai_depois_da_descricao_e_a_linha_do_banco_se_marca()
    {
        var l = new LinhaDoTronco(new LinhaExtrato(Lanc(4, -50m, 10, idExterno: "FIT-1"), 0m), Categorias, SemPartes, "3/10");
        Assert.Equal("Compra · 3/10", l.Descricao);
        Assert.True(l.DoBanco);
        Assert.Equal("2026-03-15", l.OrdemIso);
    }
}

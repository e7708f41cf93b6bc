using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Migration;
using BRABELIX.Data.Provider;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BRABELIX.Tests.App.ViewModels;

/// <summary>
/// Deleting an entry from the statement (tela.extrato, «Excluir»): a reconciled entry asks a
/// second click; an instalment of a financing leaves only by its contract; and the last deletion
/// can be undone.
/// </summary>
public class ExtratoExclusaoTests : IDisposable
{
    private static readonly SqlCipherProvider P = new();
    /// <summary>
    /// A fresh file per test instance, since xUnit builds a new instance for every test, so no two
    /// tests ever share a base.
    /// </summary>
    private readonly string _caminho = Path.Combine(Path.GetTempPath(), "brabelix-extrato-" + Guid.NewGuid().ToString("N") + ".db");
    private readonly SqliteConnection _conn;
    private readonly long _conta;
    private readonly LancamentoRepository _lanc;

    public ExtratoExclusaoTests()
    {
        _conn = P.Open(_caminho, null);
        new MigrationRunner().Migrate(_conn, EsquemaBrabelix.Aplicaveis);
        _conta = new ContaRepository(_conn).Inserir(Conta.Nova("Corrente do teste", "corrente")).Id;
        _lanc = new LancamentoRepository(_conn);
    }

    public void Dispose()
    {
        SqlCipherProvider.CloseUntimed(_conn);
        // The trailing "*" also removes the files SQLite writes beside the base under the same
        // name, such as -wal or -journal, which would otherwise stay in the temp folder.
        foreach (var f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(_caminho) + "*")) File.Delete(f);
    }

    /// <summary>
    /// Every date is fixed, so the test never depends on the day it runs, and the March entries
    /// below always fall inside the period.
    /// </summary>
    private ExtratoViewModel Tela() => new(_conn, _conta, "2026-01-01", "2026-12-31", "2026-03-15");

    [Fact]
    public void Excluir_e_desfazer_devolvem_a_linha()
    {
        var id = _lanc.Inserir(Lancamento.Novo(_conta, "2026-03-02", -80m, descricao: "Farmácia")).Id;
        var vm = Tela();
        Assert.Contains(vm.Tronco.Linhas, l => l.Id == id);

        vm.ExcluirPelaTela(id);
        Assert.Null(_lanc.Obter(id));
        Assert.True(vm.PodeDesfazerExclusao);
        Assert.DoesNotContain(vm.Tronco.Linhas, l => l.Id == id);

        vm.DesfazerExclusaoCommand.Execute(null);
        Assert.False(vm.PodeDesfazerExclusao);
        var valores = Dapper.SqlMapper.Query<string>(_conn, "SELECT valor FROM lancamento WHERE descricao='Farmácia'").ToList();
        // The value comes back as text; the invariant culture keeps "-80" readable on a machine
        // whose locale uses a comma for decimals.
        Assert.Equal(-80m, decimal.Parse(Assert.Single(valores), System.Globalization.CultureInfo.InvariantCulture));
        Assert.Contains(vm.Tronco.Linhas, l => l.Descricao == "Farmácia");
    }

    [Fact]
    public void Excluir_em_lote_guarda_os_codigos_importados_e_desfazer_devolve_o_lote()
    {
        var a = _lanc.Inserir(Lancamento.Novo(_conta, "2026-03-04", -10m, descricao: "Café", idExterno: "FIT-1")).Id;
        var b = _lanc.Inserir(Lancamento.Novo(_conta, "2026-03-05", -20m, descricao: "Pão", idExterno: "FIT-2")).Id;
        var vm = Tela();

        // The same ids must be sent twice: the first call returns false, and only the second
        // returns true.
        Assert.False(vm.ExcluirEmLote(new[] { a, b }));
        Assert.True(vm.ExcluirEmLote(new[] { a, b }));
        // Como na exclusão de um só: o catálogo não oferece de volta, como novas, as linhas apagadas.
        Assert.Equal(new[] { "apagado:FIT-1", "apagado:FIT-2" },
            Dapper.SqlMapper.Query<string>(_conn, "SELECT chave FROM of_linha_ignorada WHERE chave LIKE 'apagado:%' ORDER BY chave"));

        vm.DesfazerExclusaoCommand.Execute(null);
        Assert.Equal(2, Dapper.SqlMapper.ExecuteScalar<int>(_conn, "SELECT count(*) FROM lancamento WHERE descricao IN ('Café','Pão')"));
    }

    [Fact]
    public void A_linha_conciliada_pede_um_segundo_clique()
    {
        var id = _lanc.Inserir(Lancamento.Novo(_conta, "2026-03-03", -40m, descricao: "Padaria")).Id;
        _lanc.DefinirConciliado(id, true);
        var vm = Tela();

        vm.ExcluirPelaTela(id);
        // After one click the reconciled entry is still in the base, and the message asks for
        // another click.
        Assert.NotNull(_lanc.Obter(id));
        Assert.Contains("Clique de novo", vm.ResultadoLancamento);

        vm.ExcluirPelaTela(id);
        Assert.Null(_lanc.Obter(id));
    }
}

using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Migration;
using BRABELIX.Data.Provider;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BRABELIX.Tests.App.ViewModels;

/// <summary>
/// Settling a commitment from the Agenda (tela.agenda, «Baixar»): the amount is confirmed first —
/// typed positive, it keeps the commitment's side; a refused amount writes nothing; cancelling
/// writes nothing.
/// </summary>
public class AgendaTests : IDisposable
{
    private static readonly SqlCipherProvider P = new();
    private readonly string _caminho = Path.Combine(Path.GetTempPath(), "brabelix-agenda-" + Guid.NewGuid().ToString("N") + ".db");
    private readonly SqliteConnection _conn;
    private readonly long _previstoId;

    public AgendaTests()
    {
        _conn = P.Open(_caminho, null);
        new MigrationRunner().Migrate(_conn, EsquemaBrabelix.Aplicaveis);
        var conta = new ContaRepository(_conn).Inserir(Conta.Nova("Corrente do teste", "corrente"));
        _previstoId = new PrevistoRepository(_conn).Inserir(Previsto.Novo("pagar", conta.Id, "2026-03-10", -150m, "Escola")).Id;
    }

    public void Dispose()
    {
        SqlCipherProvider.CloseUntimed(_conn);
        foreach (var f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(_caminho) + "*")) File.Delete(f);
    }

    private Previsto OPrevisto() => new PrevistoRepository(_conn).Obter(_previstoId)!;

    [Fact]
    public void O_valor_pago_digitado_positivo_fica_do_lado_do_compromisso()
    {
        var vm = new AgendaViewModel(_conn, "2026-03-15");
        Assert.Contains(vm.Itens, l => l.Id == _previstoId && l.VencimentoTxt == "vencido");

        vm.AbrirBaixaCommand.Execute(_previstoId);
        Assert.Equal(_previstoId, vm.BaixaEmConfirmacao?.Id);
        Assert.Equal("150,00", vm.BaixaValor);

        vm.BaixaValor = "120,00";
        vm.ConfirmarBaixaCommand.Execute(null);

        var p = OPrevisto();
        Assert.True(p.Baixado);
        var lanc = new LancamentoRepository(_conn).Obter(p.BaixadoLancamentoId!.Value)!;
        Assert.Equal(-120m, lanc.Valor);
        Assert.StartsWith("Baixado", vm.Resultado);
        Assert.Contains("era de 150,00", vm.Resultado);
        Assert.Null(vm.BaixaEmConfirmacao);
    }

    [Fact]
    public void Valor_recusado_ou_cancelar_nao_grava_nada()
    {
        var vm = new AgendaViewModel(_conn, "2026-03-15");
        vm.AbrirBaixaCommand.Execute(_previstoId);
        vm.BaixaValor = "-5";
        vm.ConfirmarBaixaCommand.Execute(null);
        Assert.Contains("Nada foi gravado", vm.Resultado);
        Assert.False(OPrevisto().Baixado);
        Assert.NotNull(vm.BaixaEmConfirmacao);

        vm.CancelarBaixaCommand.Execute(null);
        Assert.Null(vm.BaixaEmConfirmacao);
        Assert.False(OPrevisto().Baixado);
        Assert.Equal("Nada foi gravado: o compromisso segue em aberto.", vm.Resultado);
    }
}

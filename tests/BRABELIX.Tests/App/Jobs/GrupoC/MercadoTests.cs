/*
 * Covers four market screens: payouts found in raw open-finance data, futures, forward contracts
 * and stock lending. CompraDe creates a ticker and buys it on the operations screen, giving the
 * position the later screens act on. Each test registers through its screen's form fields and
 * command, then checks the screen's own lists. Where relevant, it also checks the last row of the
 * operations tree. The futures, forward and lending tests each start by creating an account of
 * type corretora.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using Dapper;
using Xunit;
using BRABELIX.Tests.App.Jobs.GrupoB;

namespace BRABELIX.Tests.App.Jobs.GrupoC;

/// <summary>tela.proventos-do-of, tela.futuros, tela.termo and tela.aluguel: one of each registered,
/// seen in its list and in the position.</summary>
public class MercadoTests
{
    /// <summary>
    /// Always buys at the same fixed date, and returns the operations screen it used.
    /// </summary>
    private static OperacoesViewModel CompraDe(BaseDoTeste b, string ticker, string qtde, string preco)
    {
        var ativos = b.Abrir<AtivosViewModel>("tela.ativos");
        ativos.Termo = ticker; ativos.CriarCommand.Execute(null);
        var ops = b.Abrir<OperacoesViewModel>("tela.operacoes");
        ops.NovoTicker = ticker; ops.NovaData = "05/11/2026"; ops.NovaQtde = qtde; ops.NovoPreco = preco;
        ops.RegistrarCompraCommand.Execute(null);
        return ops;
    }

    [AvaloniaFact]
    public void Provento_que_chegou_pelo_open_finance_vai_para_os_proventos_do_ativo()
    {
        var b = new BaseDoTeste();
        CompraDe(b, "PETR4", "100", "30,00");
        // Inserts a raw credit transaction whose description names a dividend and the ticker
        // bought above; the screen reads it from this table.
        b.Conn.Execute("INSERT INTO of_bruto (recurso, id_externo, json, recebido_em) VALUES ('transacoes', 'tx-1', @json, '2026-12-06T10:00:00Z')",
            new { json = """{"id":"tx-1","date":"2026-12-05T03:00:00.000Z","description":"DIVIDENDOS PETR4 PETROBRAS PN","amount":150.00,"type":"CREDIT"}""" });

        var vm = b.Abrir<ProventosDoOfViewModel>("tela.proventos-do-of");
        var linha = Assert.Single(vm.Linhas);
        Assert.Equal(("PETR4", "dividendo", "150,00"), (linha.Ativo, linha.Tipo, linha.ValorFmt));
        linha.Marcado = true;
        vm.RegistrarCommand.Execute(null);
        Assert.StartsWith("Registrado: 1 provento em Proventos", vm.Resultado);
        // A fresh screen lists nothing, so a payout once registered is not offered again.
        Assert.Empty(b.Abrir<ProventosDoOfViewModel>("tela.proventos-do-of").Linhas);

        var ops = b.Abrir<OperacoesViewModel>("tela.operacoes");
        // The stored date is the calendar part of the transaction's timestamp.
        Assert.Contains(ops.Proventos, p => p.Data == "2026-12-05");
    }

    [AvaloniaFact]
    public void Futuro_comprado_fica_em_posicao_e_a_venda_encerra_com_o_resultado_dos_ajustes()
    {
        var b = new BaseDoTeste();
        b.Conta("Corretora XP", "corretora");
        var vm = b.Abrir<FuturosViewModel>("tela.futuros");
        // Every call uses the same contract code, a multiplier of 0,20 and a quantity of 2; only
        // the side, date and price change.
        void Registrar(string tipo, string data, string preco)
        {
            vm.TipoEscolhido = vm.Tipos.Single(t => t.Codigo == tipo);
            vm.CodigoTexto = "WINZ26"; vm.MultiplicadorTexto = "0,20"; vm.DataTexto = data;
            vm.QuantidadeTexto = "2"; vm.PrecoTexto = preco;
            vm.RegistrarCommand.Execute(null);
        }
        Registrar("compra", "01/12/2026", "130.000");
        Assert.StartsWith("Operação registrada: compra de 2 WINZ26", vm.ResultadoDoRegistro);
        Assert.Single(vm.Posicoes);

        Registrar("venda", "03/12/2026", "131.000");
        // Selling the 2 contracts bought closes the position, leaving both operations and one
        // result.
        Assert.Empty(vm.Posicoes);
        Assert.Equal(2, vm.Operacoes.Count);
        // 2 contracts × 1.000 points × R$ 0,20.
        Assert.Equal("400,00", Assert.Single(vm.Resultados).ValorFmt);
    }

    [AvaloniaFact]
    public void Termo_comprado_e_liquidado_poe_as_acoes_na_posicao_pelo_preco_a_termo()
    {
        var b = new BaseDoTeste();
        b.Conta("Corretora XP", "corretora");
        CompraDe(b, "VALE3", "50", "60,00");
        var vm = b.Abrir<ContratoATermoViewModel>("tela.termo");
        // The 100 shares at 66,00, settled later, join the 50 bought at 60,00 on the operations
        // screen.
        vm.TickerTexto = "VALE3"; vm.QuantidadeTexto = "100"; vm.PrecoTermoTexto = "66,00";
        vm.ContratacaoTexto = "01/12/2026"; vm.LiquidacaoTexto = "10/12/2026";
        vm.RegistrarCommand.Execute(null);
        Assert.StartsWith("Termo registrado: as ações entram na posição em 10/12/2026", vm.ResultadoDoRegistro);
        Assert.Single(vm.Contratos);

        var ops = b.Abrir<OperacoesViewModel>("tela.operacoes");
        // Cells: Qtde, Preço, Custos, Total, Preço médio, Posição — (50 × 60 + 100 × 66) / 150 = 64.
        Assert.Equal(new[] { "64,00", "150" }, ops.Tronco.Linhas[^1].Celulas!.Skip(4));
    }

    [AvaloniaFact]
    public void Aluguel_doado_fica_na_lista_com_a_remuneracao_liquida_e_a_posicao_nao_muda()
    {
        var b = new BaseDoTeste();
        b.Conta("Corretora XP", "corretora");
        CompraDe(b, "PETR4", "100", "30,00");
        var vm = b.Abrir<AluguelViewModel>("tela.aluguel");
        vm.TickerTexto = "PETR4"; vm.QuantidadeTexto = "100"; vm.InicioTexto = "01/12/2026"; vm.FimTexto = "12/12/2026";
        vm.BrutaTexto = "30,00"; vm.IrFonteTexto = "6,00";
        vm.RegistrarContratoCommand.Execute(null);
        Assert.StartsWith("Aluguel registrado: 100 PETR4 emprestadas", vm.ResultadoDoContrato);
        Assert.Equal("Doador, 100 PETR4", Assert.Single(vm.Contratos).Descricao);
        // The net pay is the gross 30,00 less the 6,00 withheld, which is 24,00.
        Assert.Equal("24,00", Assert.Single(vm.Doador).LiquidoFmt);

        var ops = b.Abrir<OperacoesViewModel>("tela.operacoes");
        // Cell 5 is the position: lending the 100 shares leaves it at 100.
        Assert.Equal("100", ops.Tronco.Linhas[^1].Celulas![5]);
    }
}

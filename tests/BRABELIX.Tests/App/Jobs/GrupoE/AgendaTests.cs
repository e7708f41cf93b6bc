/*
 * Two headless tests cover the agenda. The first spends the same amount on the same day in each of
 * the last three months. It turns the single suggestion into a monthly commitment and settles the
 * first open item at a different amount, checking that the open count drops by one and that one
 * entry is written. The second adds a salary and a receivable due today, opens the calendar view,
 * and settles the receivable. It checks both the projected balance and the final one.
 */
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Repositories;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoE;

/// <summary>tela.agenda and tela.calendario: bills to pay and amounts to receive, with their dates; settling one makes it an entry.</summary>
public class AgendaTests
{
    [AvaloniaFact]
    public void Conta_que_se_repete_vira_compromisso_e_a_baixa_vira_lancamento()
    {
        // In the loop below, capping the day at 28 keeps all three entries on the same day number,
        // because AddMonths would otherwise clamp a 31 to a shorter month's last day.
        var b = new BaseDoTeste();
        // On today's day of the month in the last three months: the monthly cycle still holds today.
        for (var m = 1; m <= 3; m++) b.Lancar(Math.Min(DateTime.Today.Day, 28), -300m, "farmácia", meses: m);
        var vm = b.Abrir<AgendaViewModel>("tela.agenda");
        // The three equal outflows yield exactly one recurring suggestion.
        var sugestao = Assert.Single(vm.Sugestoes);

        vm.CriarRecorrenteCommand.Execute(sugestao);
        Assert.StartsWith("Compromisso mensal criado", vm.Resultado);
        var abertos = vm.Quantos;
        // Creating the monthly commitment opens at least 11 future items, counted by Quantos.
        Assert.True(abertos >= 11);

        var primeiro = vm.Itens.First(i => !i.Baixado).P;
        // Opening the settlement fills BaixaValor with the commitment's 300,00, which is changed
        // to 310,50 before confirming.
        vm.AbrirBaixaCommand.Execute(primeiro.Id);
        Assert.Equal("300,00", vm.BaixaValor);
        vm.BaixaValor = "310,50";
        vm.ConfirmarBaixaCommand.Execute(null);
        Assert.StartsWith("Baixado", vm.Resultado);
        Assert.Equal(abertos - 1, vm.Quantos);
        // The entry falls on the commitment's date as an outflow of 310,50; valor is cast to REAL
        // for the comparison.
        Assert.Equal(1, b.Conn.ExecuteScalar<int>(
            "SELECT count(*) FROM lancamento WHERE data=@Data AND CAST(valor AS REAL)=-310.5", new { primeiro.Data }));
    }

    [AvaloniaFact]
    public void Calendario_mostra_o_saldo_projetado_e_recebe_o_que_vence()
    {
        var b = new BaseDoTeste();
        b.Lancar(1, 1000m, "salário");
        var hoje = DateTime.Today.ToString("yyyy-MM-dd");
        // There is a salary of 1.000,00 on the first of this month and a receivable of 250,00 due
        // today.
        var receber = new PrevistoRepository(b.Conn).Inserir(
            Previsto.Novo("receber", b.Conta, hoje, 250m, "Devolução do empréstimo"));

        var agenda = b.Abrir<AgendaViewModel>("tela.calendario");
        Assert.True(agenda.EmCalendario);
        var cal = agenda.Calendario;
        // Its month selector stands in its own header, which the Agenda shows.
        Assert.True(cal.MostraCabecalhoProprio);
        // Today's projected balance already includes the receivable: 1.000,00 + 250,00.
        Assert.Contains("1.250,00", cal.Dias.Single(d => d.DataIso == hoje).SaldoFmt);

        cal.AbrirDiaCommand.Execute(hoje);
        Assert.Equal(receber.Id, Assert.Single(cal.DoDia).P.Id);
        cal.AbrirBaixaCommand.Execute(receber.Id);
        Assert.Equal("250,00", cal.BaixaValor);
        cal.ConfirmarBaixaCommand.Execute(null);
        Assert.Contains("lançamento real", cal.Resultado);
        // After settling, the account's stored values, read as text and parsed invariantly, sum to
        // the same 1.250,00, so the receivable has become a real entry.
        Assert.Equal(1250m, b.Conn.Query<string>("SELECT valor FROM lancamento WHERE conta_id=@Conta", new { b.Conta })
            .Sum(v => decimal.Parse(v, System.Globalization.CultureInfo.InvariantCulture)));
    }
}

using System;
using System.Globalization;
using System.Linq;
using BRABELIX.Contracts;
using BRABELIX.Data.Services;
using BRABELIX.Motores;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O degrau do imposto de renda na projeção. O <see cref="ProjecaoIndependenciaService"/> mede, ano a ano,
/// quem é dependente. Para cada pessoa que muda de situação no horizonte, o ajuste anual do último exercício
/// do titular é refeito com e sem ela. A diferença, corrigida pela inflação da semente, entra como mudança
/// programada nos anos em que vale. Quando o imposto não pode ser refeito, o motivo fica nas ausências.
/// </summary>
public sealed class DegrauDoImpostoNaProjecao
{
    private static readonly CultureInfo Br = new("pt-BR");
    private readonly SqliteConnection _conn;

    /// <summary>Conexão própria: o executor de tempo da sessão pode estar ocupado medindo a projeção no pool.</summary>
    public DegrauDoImpostoNaProjecao(SqliteConnection conn) => _conn = conn;

    /// <summary>
    /// Devolve a mesma semente com o imposto de cada ponto de virada do dependente posto no tempo — e o
    /// motivo nas <see cref="SeedDaProjecao.Ausencias"/>. Sem virada, devolve a própria semente intacta.
    /// </summary>
    public SeedDaProjecao ComDegrauDeImposto(SeedDaProjecao seed, string hojeIso)
    {
        var viradas = new ProjecaoIndependenciaService(_conn)
            .DependenciaPorAno(hojeIso)
            .Where(d => d.DependenteNoAno.Any(e => e != d.Hoje))
            .ToList();
        if (viradas.Count == 0) return seed;

        // The exercise is the calendar year before today's: "2025-03-10" gives 2024, the last
        // annual return that can already exist.
        var exercicio = int.Parse(hojeIso[..4], CultureInfo.InvariantCulture) - 1;
        var ajuste = new AjusteAnualService(_conn);
        // Copies are built so the incoming seed is never changed; the result is a new record via
        // with.
        var mudancas = (seed.Mudancas ?? []).ToList();
        var ausencias = seed.Ausencias.ToList();
        var inflacao = seed.InflacaoAnual.Valor;

        foreach (var v in viradas)
        {
            long titular;
            if (v.TitularId is { } t) titular = t;
            else
            {
                ausencias.Add($"{v.Nome} muda de situação como dependente no horizonte, mas o cadastro não diz de quem — o imposto não foi refeito.");
                continue;
            }

            decimal diferenca;
            try
            {
                diferenca = DiferencaDoImposto(ajuste, exercicio, titular, v.PessoaId, v.Hoje);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                ausencias.Add($"O imposto com e sem {v.Nome} como dependente não pôde ser refeito sobre {exercicio}: {ex.Message}");
                continue;
            }

            // The first index where the status differs from today, counted from 1, so index 0 is
            // year 1 of the projection.
            var ano = v.DependenteNoAno.Select((e, i) => (e, i)).First(x => x.e != v.Hoje).i + 1;
            var serie = v.DependenteNoAno
                .Select((e, i) => e == v.Hoje ? 0m
                    : Math.Round(-diferenca * Pow(1m + inflacao, i + 1), 2, MidpointRounding.AwayFromZero))
                .ToArray();

            var virada = v.Hoje ? "deixa de ser dependente" : "passa a ser dependente";
            var pisa = diferenca >= 0
                ? $"o imposto da casa sobe {diferenca.ToString("N2", Br)} por ano"
                : $"o imposto da casa cai {(-diferenca).ToString("N2", Br)} por ano";

            mudancas.Add(new MudancaProgramada(
                $"Imposto de renda: {v.Nome} {virada} no ano {ano} da projeção — "
                + $"refeito o ajuste anual de {exercicio}, {pisa} (em valor de hoje)",
                serie, v.DependenteNoAno.Select(e => e != v.Hoje).ToArray(), 0m));

            ausencias.Add($"Considerado: imposto de renda — {v.Nome} {virada} no ano {ano} da projeção; "
                + $"pelo ajuste anual de {exercicio}, {pisa}, e isso muda o aporte desses anos.");
        }

        return seed with { Mudancas = mudancas, Ausencias = ausencias };
    }

    /// <summary>O tanto a mais ou a menos que o imposto apurado sobre <paramref name="ano"/> passa a ser.</summary>
    private static decimal DiferencaDoImposto(AjusteAnualService ajuste, int ano, long titular, long pessoa, bool dependenteHoje)
    {
        var aTitular = ajuste.Ler(ano, titular);
        var deAPessoa = ajuste.Ler(ano, pessoa);
        var motor = new DaaMotor();

        var com = aTitular.Cenario();
        var sem = deAPessoa.Cenario();
        // When the person is a dependant today, their figures are subtracted from the holder's to
        // rebuild the scenario without them; otherwise they are added.
        var sinal = dependenteHoje ? -1m : 1m;
        var refeito = com with
        {
            RendimentosTributaveis = Math.Max(0m, com.RendimentosTributaveis + sinal * sem.RendimentosTributaveis),
            ContribuicaoPrevidenciaria = Math.Max(0m, com.ContribuicaoPrevidenciaria + sinal * sem.ContribuicaoPrevidenciaria),
            Saude = Math.Max(0m, com.Saude + sinal * sem.Saude),
            Instrucao = Math.Max(0m, com.Instrucao + sinal * sem.Instrucao),
            PrevidenciaPrivada = Math.Max(0m, com.PrevidenciaPrivada + sinal * sem.PrevidenciaPrivada),
            Dependentes = Math.Max(0, com.Dependentes + (int)sinal),
            Caso = com.Caso + (dependenteHoje ? "-sem-" : "-com-") + pessoa,
        };

        // Today's tax: the holder alone when the person is a dependant, or holder plus the
        // person's separate return when not.
        var impostoDepois = motor.Apurar(com).ImpostoDevido + (dependenteHoje ? 0m : motor.Apurar(sem).ImpostoDevido);
        // The other situation, built the same way, so the result is "other minus today" and
        // positive means the household pays more after the change.
        var impostoAntes = motor.Apurar(refeito).ImpostoDevido + (dependenteHoje ? motor.Apurar(sem).ImpostoDevido : 0m);
        return Math.Round(impostoAntes - impostoDepois, 2, MidpointRounding.AwayFromZero);
    }

    private static decimal Pow(decimal b, int e)
    {
        // Integer powers only; an exponent of zero returns 1.
        var acc = 1m;
        for (var i = 0; i < e; i++) acc *= b;
        return acc;
    }
}

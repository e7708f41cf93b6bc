using BRABELIX.Data.Domain;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>O controle de um mês, só leitura: o panorama da tela.</summary>
/// <param name="Renda">A renda do mês, vinda da comparação do orçamento; é o teto de tudo o resto.</param>
/// <param name="Fixas">Essencial e compromisso: o que não se negocia.</param>
/// <param name="Variaveis">Lazer: o que dá margem.</param>
/// <param name="SemMarca">Despesa sem categoria e sem classe.</param>
/// <param name="AteIso">Até onde as contas deste painel correm.</param>
public sealed record ControleDoMes(string Competencia, string AteIso, decimal Renda, decimal Fixas, decimal Variaveis, decimal SemMarca)
{
    /// <summary>A despesa do mês: a soma das três fatias.</summary>
    public decimal Despesa => Fixas + Variaveis + SemMarca;

    /// <summary>Por fora da conta, de propósito: o que fica fora da cesta de consumo até hoje.</summary>
    public decimal ForaDoControle { get; init; }

    /// <summary>Tem renda do mês? Sem ela, o percentual não se calcula.</summary>
    public bool TemRenda => Renda > 0;

    /// <summary>Tem despesa no mês? As partes só existem com o que dividir.</summary>
    public bool TemDespesa => Despesa > 0;

    /// <summary>O percentual da renda, arredondado para inteiro (meio para longe do zero). Nulo sem renda.</summary>
    public decimal? PercentualDaRenda => TemRenda ? Math.Round(Despesa / Renda * 100m, 0, MidpointRounding.AwayFromZero) : null;

    /// <summary>Despesou mais do que ganhou.</summary>
    public bool PassouDaRenda => TemRenda && Despesa > Renda;

    /// <summary>Cada fatia da despesa em partes inteiras de percentual, somando 100: inteiros pelo maior resto; em empate, vale a ordem Fixas, Variáveis, Sem marca. Nulo sem despesa.</summary>
    public (int Fixas, int Variaveis, int SemMarca)? Partes
    {
        get
        {
            if (!TemDespesa) return null;
            // Each slice becomes a raw share of the total; for example 50, 30 and 20 out of 100
            // give 50, 30 and 20 exactly.
            var brutos = new[] { Fixas, Variaveis, SemMarca }.Select(v => v / Despesa * 100).ToArray();
            var inteiros = brutos.Select(b => (int)Math.Floor(b)).ToArray();
            // Flooring loses at most one point per slice, so 0 to 2 points remain to hand out.
            var sobram = 100 - inteiros.Sum();
            // Largest remainder first, with ties going to the lower index. For example, shares of
            // 33.33 each floor to 33, 33 and 33, leaving one point, which goes to Fixas, giving
            // 34, 33 and 33.
            var ordem = Enumerable.Range(0, 3).OrderByDescending(i => brutos[i] - inteiros[i]).ThenBy(i => i);
            foreach (var i in ordem.Take(sobram)) inteiros[i]++;
            return (inteiros[0], inteiros[1], inteiros[2]);
        }
    }
}

/// <summary>O serviço do controle de um mês: lê a comparação do orçamento do mês, que entrega as fatias e a renda.</summary>
public sealed class ControleDoMesService
{
    private readonly SqliteConnection _c;

    /// <summary>A conexão da aba.</summary>
    public ControleDoMesService(SqliteConnection c) { DataMapping.Ensure(); _c = c; }

    /// <summary>O controle do mês de <paramref name="hojeIso"/>, até o próprio dia (que precisa ser uma data de calendário válida — ArgumentException). Os percentuais são os realizados, nunca negativos por fatia.</summary>
    public ControleDoMes DoMes(string hojeIso)
    {
        // Checking validity first guarantees the slices below have the AAAA-MM-DD shape they rely
        // on.
        if (!DataCalendario.EhValida(hojeIso)) throw new ArgumentException("Data inválida: «" + hojeIso + "» — o formato é AAAA-MM-DD.", nameof(hojeIso));
        var competencia = hojeIso[..7];
        var plano = new OrcamentoPercentualService(_c).Comparar(competencia, hojeIso);
        // Each slice is clamped at zero; a missing one counts as zero, so reversals cannot make a
        // share negative.
        decimal Real(string natureza) => Math.Max(0m, plano.Fatia(natureza)?.ValorRealizado ?? 0m);
        var fixas = Real("essencial") + Real("compromisso");
        var variaveis = Real("lazer");
        // The unclassified amount is summed without clamping, unlike the named slices.
        var semMarca = plano.SemCategoriaQueSaiu + plano.SemClasseQueSaiu;
        var ano = int.Parse(competencia[..4], System.Globalization.CultureInfo.InvariantCulture);
        var mes = int.Parse(competencia[5..], System.Globalization.CultureInfo.InvariantCulture);
        var foraDoControle = new ResumoDoMesService(_c).ForaDaCestaAteHoje(ano, mes, hojeIso);
        return new ControleDoMes(competencia, hojeIso, plano.Renda, fixas, variaveis, semMarca) { ForaDoControle = foraDoControle };
    }
}

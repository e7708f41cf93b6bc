using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Uma caixa dos Relatórios — depois de partir a barra única de resultado em duas causas, a
/// leitura ficou alta demais para caber confortavelmente num bloco só.
/// </summary>
public sealed class LinhaFluxo
{
    public LinhaFluxo(MesDoFluxo m) => M = m;
    public MesDoFluxo M { get; }

    public string Competencia => M.Competencia;
    public string CompetenciaFmt => BRABELIX.App.Services.Graficos.MesCurto(M.Competencia);
    public string ReceitaFmt => M.TemDado ? M.Receita.ToString("C2", Br) : "—";
    public string DespesaFmt => M.TemDado ? M.Despesa.ToString("C2", Br) : "—";
    public string ResultadoFmt => M.TemDado ? M.Resultado.ToString("C2", Br) : "—";
    public string MovimentoFmt => M.TemDado ? M.Movimento.ToString("C2", Br) : "—";
    /// <summary>
    /// Unlike the other amounts, this checks the value and not TemDado, so a month without data can
    /// still show a nonzero off-budget amount.
    /// </summary>
    public string ForaFmt => M.ForaDoConsumo == 0 ? "—" : M.ForaDoConsumo.ToString("C2", Br);

    /// <summary>As contas que ainda não viraram evento — quando não há nenhuma, traço.</summary>
    public string PrevistoFmt
    {
        get
        {
            if (!M.Previsto.TemAlgo) return "—";
            var pagar = M.Previsto.APagar == 0 ? null : $"a pagar {M.Previsto.APagar.ToString("C2", Br)}";
            var receber = M.Previsto.AReceber == 0 ? null : $"a receber {M.Previsto.AReceber.ToString("C2", Br)}";
            // When TemAlgo is true but both amounts are zero, pagar and receber are both null and
            // this returns null, not a dash.
            return pagar is null ? receber! : receber is null ? pagar : $"{pagar} · {receber}";
        }
    }

    /// <summary>
    /// Every value in this row uses this culture, so amounts are formatted in reais with a comma
    /// for decimals.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");
}

/// <summary>Uma das linhas da coluna direita da tela — o nome e o quanto está sendo gasto nele.</summary>
public sealed class LinhaGasto
{
    public LinhaGasto(GastoDaCategoria g) => G = g;
    public GastoDaCategoria G { get; }
    public string Nome => G.Nome;
    public string ValorFmt => G.Valor.ToString("C2", Br);

    /// <summary>
    /// A fatia em percentual — mas só quando ela existe. No Trânsito a despesa tem cara de
    /// "o que entrou na conta", e calcular dez mil por cento seria pior que não mostrar nada.
    /// </summary>
    public string FatiaFmt => EhFatia ? G.Fatia.ToString("P1", Br) : "—";

    /// <summary>A barrinha que acompanha a fatia — cabe no espaço de 300px que a coluna tem.</summary>
    public double Largura => EhFatia ? (double)G.Fatia * 300 : 0;

    /// <summary>
    /// Shares above 1 (over 100%) and zero or negative shares count as no share, so the text shows
    /// a dash and the bar has width 0.
    /// </summary>
    private bool EhFatia => G.Fatia > 0 && G.Fatia <= 1;

    public string QuantosFmt => G.Lancamentos == 1 ? "1 lançamento" : $"{G.Lancamentos} lançamentos";

    private static readonly CultureInfo Br = new("pt-BR");
}

/// <summary>Uma das colunas da tabela do patrimônio — e o que a lista traz para poder ser clicada.</summary>
public sealed class LinhaPatrimonio
{
    public LinhaPatrimonio(PontoDoPatrimonio p) => P = p;
    public PontoDoPatrimonio P { get; }

    public string Competencia => P.Competencia;
    public string CompetenciaFmt => BRABELIX.App.Services.Graficos.MesCurto(P.Competencia);
    public string TotalFmt => P.TemDado ? P.Total.ToString("C2", Br) : "—";

    /// <summary>A ressalva completa: por quanto dinheiro a coluna mente, e nas várias contas juntas.</summary>
    public string RessalvaFmt
    {
        get
        {
            // Future months and months before the first known data are checked first, so SemValor
            // is ignored for them even when it is positive.
            if (P.NoFuturo) return "esta competência ainda não aconteceu";
            if (P.AntesDoQueSeSabe) return "anterior ao primeiro dado da base";
            return P.SemValor == 0 ? "" : $"{P.SemValor} sem valor conhecido";
        }
    }

    /// <summary>
    /// A dica do que destrava o buraco — só num ponto onde ela cabe.
    /// </summary>
    public string? DicaFmt =>
        P.SemValor > 0 && !P.NoFuturo && !P.AntesDoQueSeSabe ? P.DescricaoDoBuraco : null;

    private static readonly CultureInfo Br = new("pt-BR");
}

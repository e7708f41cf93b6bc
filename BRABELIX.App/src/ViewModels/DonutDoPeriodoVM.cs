using System.Collections.ObjectModel;

using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>Uma linha da legenda do donut: cor do setor, nome, valor e a parcela dele.</summary>
public sealed record LinhaDaLegendaDoDonut(string Cor, string Nome, string ValorFmt, string ParteFmt, int Lancamentos);

/// <summary>
/// A rosca do "De onde veio o dinheiro" e do "Para onde foi o dinheiro".
/// Mostra quanto cada categoria tomou no período entre o que entrou ou o que saiu.
/// O traço leva o resumo em texto, a tabela vem embaixo,
/// e cada cor já traz o nome da categoria.
/// </summary>
public sealed class DonutDoPeriodoVM : ViewModelBase
{
    public const int FatiasVisiveis = 6;

    /// <summary>Cinza-frio para quem não recebeu categoria, distinto do tom das "Outras".</summary>
    public const string CorSemCategoria = "#94A3B8";

    public const string CorOutras = "#64748B";

    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    public static readonly IReadOnlyList<string> Periodos =
        ["Últimos 30 dias", "Este mês", "Mês passado", "Este trimestre", "Este ano", "Ano passado", "Últimos 12 meses"];

    private readonly Microsoft.Data.Sqlite.SqliteConnection _conn;
    private readonly DateOnly _hoje;

    public DonutDoPeriodoVM(Microsoft.Data.Sqlite.SqliteConnection conn, string? hojeIso, bool despesas)
    {
        _conn = conn;
        Despesas = despesas;
        // Without a date the local clock is used, and the string must be exactly yyyy-MM-dd or
        // ParseExact throws inside the constructor.
        _hoje = DateOnly.ParseExact(hojeIso ?? System.DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        Grafico = new GraficoVM(despesas ? "Despesas por categoria" : "Receitas por categoria");
        Recarregar();
    }

    public bool Despesas { get; }

    /// <summary>A frase diz a parte que interessa: para onde foi ou de onde veio.</summary>
    public string Titulo => Despesas ? "Para onde foi o dinheiro" : "De onde veio o dinheiro";

    /// <summary>Os períodos do seletor, para a linha de seleção montar os botões.</summary>
    public IReadOnlyList<string> OpcoesDePeriodo => Periodos;

    /// <summary>O desenho do donut mais o texto e a tabela que contam a mesma coisa.</summary>
    public GraficoVM Grafico { get; }

    private string _periodo = Periodos[0];
    public string Periodo
    {
        get => _periodo;
        // A null period falls back to the first option, and the data reloads only when the value
        // really changed.
        set { if (SetProperty(ref _periodo, value ?? Periodos[0])) Recarregar(); }
    }

    private string _intervalo = "";
    /// <summary>O intervalo real do período, ao lado do seletor.</summary>
    public string IntervaloFmt { get => _intervalo; private set => SetProperty(ref _intervalo, value); }

    private string _total = "";
    public string TotalFmt { get => _total; private set => SetProperty(ref _total, value); }

    private string _voz = "";
    /// <summary>Vazio quando o período tem o que contar; senão, o motivo de a rosca não aparecer.</summary>
    public string Voz { get => _voz; private set { if (SetProperty(ref _voz, value)) OnPropertyChanged(nameof(TemVoz)); } }

    public bool TemVoz => Voz.Length > 0;

    /// <summary>A legenda do donut, maior para menor: cor, nome, valor e a parcela do total.</summary>
    public ObservableCollection<LinhaDaLegendaDoDonut> Legenda { get; } = new();

    private string _maior = "";
    /// <summary>A maior categoria sempre aparece por escrito.</summary>
    public string MaiorFmt { get => _maior; private set => SetProperty(ref _maior, value); }

    private string _foraDoDesenho = "";
    /// <summary>Nota de rodapé: quando um estorno maior sobe a categoria, essa soma sai do donut sem sumir do relatório.</summary>
    public string ForaDoDesenhoFmt { get => _foraDoDesenho; private set { if (SetProperty(ref _foraDoDesenho, value)) OnPropertyChanged(nameof(TemForaDoDesenho)); } }
    public bool TemForaDoDesenho => _foraDoDesenho.Length > 0;

    /// <summary>Intervalo fechado do período, em relação a hoje.</summary>
    public static (DateOnly Inicio, DateOnly Fim) Intervalo(string periodo, DateOnly hoje)
    {
        var esteMes = new DateOnly(hoje.Year, hoje.Month, 1);
        // Months are cut into blocks of three: May gives ((5-1)/3)*3+1 = 4, so the quarter starts
        // on 1 April.
        var esteTrimestre = new DateOnly(hoje.Year, ((hoje.Month - 1) / 3) * 3 + 1, 1);
        return periodo switch
        {
            "Este mês" => (esteMes, hoje),
            "Mês passado" => (esteMes.AddMonths(-1), esteMes.AddDays(-1)),
            "Este trimestre" => (esteTrimestre, hoje),
            "Este ano" => (new DateOnly(hoje.Year, 1, 1), hoje),
            "Ano passado" => (new DateOnly(hoje.Year - 1, 1, 1), new DateOnly(hoje.Year - 1, 12, 31)),
            "Últimos 12 meses" => (hoje.AddMonths(-12).AddDays(1), hoje),
            _ => (hoje.AddDays(-29), hoje),
        };
    }

    /// <summary>
    /// O agrupamento é feito por
    /// <see cref="CategoriasDoPeriodoService.Agrupar(System.Collections.Generic.IReadOnlyList{BRABELIX.Data.Services.GrupoNoPeriodo})"/>
    /// no serviço, para o desenho e o relatório dizerem o mesmo número.
    /// </summary>
    public static IReadOnlyList<(string Grupo, decimal Valor, int Lancamentos)> Agrupar(IReadOnlyList<GrupoNoPeriodo> grupos)
        => CategoriasDoPeriodoService.Agrupar(grupos).Select(g => (g.Grupo, g.Valor, g.Lancamentos)).ToList();

    public void Recarregar()
    {
        var (inicio, fim) = Intervalo(Periodo, _hoje);
        IntervaloFmt = inicio.ToString("dd/MM/yyyy", Br) + " a " + fim.ToString("dd/MM/yyyy", Br);
        Legenda.Clear();
        MaiorFmt = "";

        IReadOnlyList<GrupoNoPeriodo> grupos;
        var svc = new CategoriasDoPeriodoService(_conn);
        // This is cleared before the query so that a failed read does not keep a note from the
        // last period.
        ForaDoDesenhoFmt = "";
        try
        {
            grupos = svc.PorGrupo(inicio.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                fim.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), Despesas);
        }
        catch (System.Exception ex) when (ex is not OutOfMemoryException)
        {
            Grafico.Mostrar(Services.DesenhoDoGrafico.Vazio, "", "");
            TotalFmt = "";
            Voz = "Não foi possível ler as categorias do período: " + ex.Message;
            return;
        }
        if (svc.ForaDoDesenho.Count > 0)
            ForaDoDesenhoFmt = "Fora do desenho, porque o estorno superou o gasto: "
                + string.Join(", ", svc.ForaDoDesenho.Select(g => g.Grupo + ", " + Services.Graficos.Moeda(g.Valor)))
                + ". O relatório desconta esse valor.";

        var agrupado = Agrupar(grupos);
        // The total is taken from the same service grouping as the slices, so the percentages
        // match the report.
        var total = CategoriasDoPeriodoService.Total(CategoriasDoPeriodoService.Agrupar(grupos));
        // A total of zero or less draws no ring and also avoids the division by the total further
        // down.
        if (total <= 0)
        {
            Grafico.Mostrar(Services.DesenhoDoGrafico.Vazio, "", "");
            TotalFmt = "";
            Voz = Despesas ? "Nenhuma despesa entre " + IntervaloFmt + "." : "Nenhuma receita entre " + IntervaloFmt + ".";
            return;
        }

        Voz = "";
        TotalFmt = (Despesas ? "Total gasto: " : "Total recebido: ") + Services.Graficos.Moeda(total);

        // A tabela fala a mesma coisa do anel, fatia por fatia, na mesma ordem.
        var fatias = new List<Services.FatiaDoAnel>();
        var tabela = new List<IReadOnlyList<string>>();
        var cor = 0;
        foreach (var (Grupo, Valor, Lancamentos) in agrupado)
        {
            var ehSemCategoria = Grupo is "Sem categoria";
            // Matches the prefix of the grouped remainder label, whose count in parentheses
            // changes.
            var ehOutras = Grupo.StartsWith("Outras (", System.StringComparison.Ordinal);
            // Only real categories use up palette colours, so "Sem categoria" and "Outras" keep
            // their fixed greys and never move the other colours along.
            var corDaFatia = ehSemCategoria ? CorSemCategoria : ehOutras ? CorOutras : Services.Graficos.Paleta[cor++ % Services.Graficos.Paleta.Count];
            var parte = (Valor / total).ToString("P1", Br);
            fatias.Add(new Services.FatiaDoAnel(Grupo, Valor, corDaFatia));
            Legenda.Add(new LinhaDaLegendaDoDonut(corDaFatia, Grupo, Services.Graficos.Moeda(Valor), parte, Lancamentos));
            tabela.Add([Grupo, Valor.ToString("N2", Br), parte, Lancamentos.ToString(Br)]);
        }
        // Legend follows service order, which the summary treats as largest first, so its first
        // line is the biggest category.
        if (Legenda.Count > 0)
            MaiorFmt = $"A maior: {Legenda[0].Nome}, {Legenda[0].ValorFmt} ({Legenda[0].ParteFmt})";

        var legendaParaVoz = string.Join("; ", Legenda.Select(l => $"{l.Nome} {l.ParteFmt} ({l.ValorFmt})"));
        // Total text is lowered to fit in the middle of the sentence: "Total gasto: ..." becomes
        // "total gasto: ...".
        var legenda = $"{(Despesas ? "Despesas" : "Receitas")} de {IntervaloFmt}, {TotalFmt.ToLower(Br)}: {legendaParaVoz}.";
        Grafico.Mostrar(Services.Graficos.Rosca(fatias, 190), legenda,
            Services.Graficos.Tabela(["Grupo", "Valor", "Parte", "Lançamentos"], tabela));
    }
}

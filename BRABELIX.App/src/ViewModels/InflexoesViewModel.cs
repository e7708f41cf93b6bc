using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>A árvore do IPCA sob um grupo: abre e recolhe os ramos em linhas com recuo.</summary>
public sealed class ArvoreDoGrupo : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public System.Collections.ObjectModel.ObservableCollection<LinhaDoNoIpca> Linhas { get; } = new();
    private readonly Func<string, IReadOnlyList<NoDoIpca>> _filhos;
    private readonly string _grupo;
    private bool _aberta;

    public ArvoreDoGrupo(string grupo, Func<string, IReadOnlyList<NoDoIpca>> filhos)
    {
        _grupo = grupo;
        _filhos = filhos;
    }

    public bool Aberta
    {
        get => _aberta;
        set
        {
            // Rows are rebuilt only on a real change; setting the same value again keeps the
            // current rows and their open state.
            if (!SetProperty(ref _aberta, value)) return;
            Linhas.Clear();
            // Closing clears every row, including opened descendants, so reopening starts at the
            // first level.
            if (value) foreach (var f in _filhos(_grupo)) Linhas.Add(new LinhaDoNoIpca(this, f, 0));
        }
    }

    internal void Abrir(LinhaDoNoIpca no)
    {
        // A row no longer in the list, such as one removed when an ancestor was collapsed, is
        // ignored.
        var i = Linhas.IndexOf(no);
        if (i < 0) return;
        foreach (var f in _filhos(no.No.Codigo))
            Linhas.Insert(++i, new LinhaDoNoIpca(this, f, no.Profundidade + 1));
    }

    internal void Recolher(LinhaDoNoIpca no)
    {
        var i = Linhas.IndexOf(no);
        if (i < 0) return;
        // Removes the following rows while they are deeper than the collapsed row; this stops at
        // the next sibling or shallower row, so every opened descendant goes too.
        while (i + 1 < Linhas.Count && Linhas[i + 1].Profundidade > no.Profundidade)
            Linhas.RemoveAt(i + 1);
    }
}

public sealed class LinhaDoNoIpca : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public NoDoIpca No { get; }
    public int Profundidade { get; }
    public string Nome => No.Nome;
    /// <summary>
    /// The official weight is a fraction shown in percent with two to four decimals: 0.0325 becomes
    /// "3,25%".
    /// </summary>
    public string PesoOficialFmt => No.PesoOficial is { } p ? (p * 100m).ToString("0.00##", Br) + "%" : "—";
    public string VariacaoFmt => No.Acumulado is { } v ? v.ToString("P2", Br) : "—";
    public bool TemFilhos => No.TemFilhos;
    public string RotuloAbrir => No.Nivel == "subgrupo" ? "Itens" : "Subitens";
    /// <summary>
    /// Each level of depth indents by 16 pixels.
    /// </summary>
    public Avalonia.Thickness Recuo => new(16 * (double)Profundidade, 0, 0, 0);

    private readonly ArvoreDoGrupo _arvore;
    private bool _aberta;
    public bool Aberta
    {
        get => _aberta;
        set
        {
            if (!SetProperty(ref _aberta, value)) return;
            // Opening and closing edit the shared row list of the tree, so the row must belong to
            // this tree.
            if (value) _arvore.Abrir(this); else _arvore.Recolher(this);
        }
    }

    private static readonly CultureInfo Br = new("pt-BR");

    public LinhaDoNoIpca(ArvoreDoGrupo arvore, NoDoIpca no, int profundidade)
    {
        _arvore = arvore;
        No = no;
        Profundidade = profundidade;
    }
}

public sealed class InflacaoPessoalViewModel : ViewModelBase
{
    private readonly InflacaoPessoalService _svc;
    private readonly ProjecaoIndependenciaService _projecao;
    private readonly SqliteConnection _conn;
    private readonly SincronizacaoService _sinc = null!;
    private readonly AtualizadorDeSerieService? _atualizador;

    private readonly string _agoraIso = null!;

    public ObservableCollection<LinhaDoGrupo> Grupos { get; } = new();
    private readonly string _hojeIso;
    private readonly string _de, _ate;
    private readonly string? _ipcaAindaNaoSaiu;
    private MedidasDaInflacao? _m;
    private string? _resultado;

    public InflacaoPessoalViewModel(
        SqliteConnection conn, string? hojeIso = null,
        AtualizadorDeSerieService? atualizador = null, string? agoraIso = null)
    {
        _agoraIso = agoraIso ?? null!;
        _svc = new InflacaoPessoalService(conn);
        _projecao = new ProjecaoIndependenciaService(conn);
        _conn = conn;
        _sinc = new SincronizacaoService(conn);
        _atualizador = atualizador;
        AtualizarCommand = new AsyncRelayCommand(AtualizarSeriesAsync);
        _hojeIso = hojeIso ?? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // The window's last month is the month before the one that holds today, so the month still
        // in progress is never measured; for a today in 2026-05 this gives 2026-04.
        _ate = AnteriorDe(CorrecaoDoAlvoService.Competencia(_hojeIso));
        // E ATRÁS DO CALENDÁRIO, O QUE A SÉRIE TEM. O mês em curso abre a janela mas o IPCA dele não saiu:
        // medindo até lá, a cesta aparecia completa se todo lançamento do mês tivesse categoria, e a medida
        // fechava sem o IPCA que a justificaria. A janela termina no último mês com índices de verdade.
        var ultima = conn.QuerySingleOrDefault<string>("SELECT max(competencia) FROM serie_ipca_grupo");
        // Ordinal comparison works because competências are fixed-width "yyyy-MM" strings; the
        // window is pulled back only when the series stops short of the calendar, never pushed
        // forward.
        if (ultima is { Length: >= 7 } && string.CompareOrdinal(ultima[..7], _ate) < 0)
        {
            _ipcaAindaNaoSaiu = _ate;
            _ate = ultima[..7];
        }
        // Walking back eleven months from the end gives twelve months counted inclusively: an end
        // of 2026-04 gives a start of 2025-05.
        var de = _ate;
        for (var i = 1; i < 12; i++) de = AnteriorDe(de);
        _de = de;
        Recarregar();
    }

    /// <summary>A competência imediatamente anterior a outra.</summary>
    private static string AnteriorDe(string competencia)
    {
        // Expects "yyyy-MM" with the month at positions 5–6; a shorter or non-numeric string
        // throws here.
        var a = int.Parse(competencia[..4], CultureInfo.InvariantCulture);
        var m = int.Parse(competencia[5..7], CultureInfo.InvariantCulture);
        // January wraps to December of the previous year: 2026-01 becomes 2025-12.
        return m == 1 ? $"{a - 1:D4}-12" : $"{a:D4}-{m - 1:D2}";
    }

    public string De => _de;
    public string Ate => _ate;
    public string JanelaFmt
    {
        get
        {
            // The window reads as full only with twelve months of history; with no measurement yet
            // the count shows as zero.
            var cheio = (_m?.MesesDeHistorico ?? 0) >= 12;
            var serie = $"de {MesPorExtenso(De)} a {MesPorExtenso(Ate)} · " +
                (cheio ? "12 meses fechados"
                       : $"{_m?.MesesDeHistorico ?? 0} de 12 meses com lançamentos");
            return serie + (_ipcaAindaNaoSaiu is null
                ? ""
                : $" — termina em {MesPorExtenso(Ate)}, o último mês com IPCA publicado " +
                  $"(o de {MesPorExtenso(_ipcaAindaNaoSaiu)} ainda não saiu)");
        }
    }
    /// <summary>
    /// A string that does not parse as "yyyy-MM" is shown as it came, and null becomes empty, so
    /// the label never throws.
    /// </summary>
    private static string MesPorExtenso(string competencia)
        => DateTime.TryParseExact((competencia ?? "").Trim(), "yyyy-MM",
               CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("MMMM 'de' yyyy", CultureInfo.GetCultureInfo("pt-BR"))
            : competencia ?? "";

    public string InflacaoPessoalFmt => _m?.InflacaoPessoal is { } i ? i.ToString("P2", Br) : "—";

    public string VariacaoDoGastoFmt => _m?.VariacaoDoGasto is { } v ? v.ToString("P2", Br) : "—";
    /// <summary>
    /// A zero spending is shown as "—" rather than as a zero amount.
    /// </summary>
    public string GastoNoMesInicialFmt => _m is { GastoNoMesInicial: not 0m } m ? m.GastoNoMesInicial.ToString("C2", Br) : "—";
    public string GastoNoMesFinalFmt => _m is { GastoNoMesFinal: not 0m } m ? m.GastoNoMesFinal.ToString("C2", Br) : "—";
    public string NotaDasDuasMedidas =>
        "São duas coisas diferentes e não se somam: gastar mais pode ser simplesmente " +
        "comprar mais. Detalhes na Ajuda (F1).";
    public string Motivo => _m?.Motivo ?? "";
    public bool TemMotivo => Motivo.Length > 0;
    public bool TemResultado => _m?.TemInflacaoPessoal == true;
    /// <summary>Há o que mostrar no painel das medidas: o resultado, ou o motivo de não haver um (com o IPCA).</summary>
    public bool TemMedidas => TemResultado || TemMotivo;
    public string DescarteFmt
    {
        get
        {
            var d = _m?.Descarte;
            if (d is null || !d.TemAlgo) return "";
            var partes = new List<string>();
            if (d.SemCategoria > 0) partes.Add($"{d.SemCategoria} sem categoria ({d.ValorSemCategoria.ToString("C2", Br)})");
            if (d.SemGrupoDoIpca > 0) partes.Add($"{d.SemGrupoDoIpca} em categoria sem grupo do IPCA ({d.ValorSemGrupoDoIpca.ToString("C2", Br)})");
            if (d.ForaDaCesta > 0) partes.Add($"{d.ForaDaCesta} fora da cesta por definição — aporte, imposto, amortização ({d.ValorForaDaCesta.ToString("C2", Br)})");
            return $"Fora da cesta nesta janela: {Plural.De(d.Total, "lançamento", "lançamentos")} de saída, " +
                   $"{d.ValorTotal.ToString("C2", Br)} — " +
                   string.Join("; ", partes) +
                   ". Os pesos acima são só do que está classificado; classifique o que falta para a cesta ficar inteira.";
        }
    }
    public bool TemDescarte => DescarteFmt.Length > 0;

    /// <summary>O ponto visível da frescura, ao lado do resultado. As séries vêm do servidor do BRABELIX;
    /// a data que aparece é a COMPETÊNCIA atendida pelo bloco — os índices chegam todos de uma vez,
    /// então valem, juntos, pela competência do calendário.</summary>
    public string CarimboFmt
    {
        get
        {
            // The stamp comes only from the "SERIE_INDICES" sync entry; other series do not set
            // it.
            var c = _sinc.Todas().FirstOrDefault(s => s.Serie == "SERIE_INDICES");
            if (c is not null)
                return $"Séries oficiais: bloco de {c.DataValor}, trazido em {CarimboLocal.DataHora(c.ExtraidoEm)}.";
            return SemSeries
                ? "Ainda sem as séries do IPCA. Clique em «Atualizar séries» para trazê-las do servidor do BRABELIX."
                : ""; // séries na base sem carimbo: o fato prova-se por elas, não por uma data inventada
        }
    }

    public string? Resultado { get => _resultado; private set => SetProperty(ref _resultado, value); }

    /// <summary>Um aviso quando a competência que acabou de fechar (§24.9) já sai na fonte mas a base ainda
    /// não a tem — antes de atualizar, a medida trabalha com um IPCA velho e o diz. Não é vigência, é conferência.</summary>
    public string AvisoDeCompetenciaNova
    {
        get
        {
            var c = _sinc.Todas().FirstOrDefault(s => s.Serie == "SERIE_INDICES");
            // The month that just closed is compared with the block's competência as text, so both
            // must be "yyyy-MM" for the ordering to hold.
            var fechou = AnteriorDe(CorrecaoDoAlvoService.Competencia(_hojeIso));
            // Without a sync entry there is nothing to compare against, so no notice is shown.
            if (c is null) return "";
            if (string.CompareOrdinal(c.DataValor, fechou) >= 0) return "";
            return $"A competência {fechou} já fechou e a sua série vai até {c.DataValor}. " +
                   "A atualização ao abrir a base traz as séries novas quando estiver ligada (Preferências); " +
                   "para buscar agora, clique em «Atualizar séries».";
        }
    }
    public bool TemAvisoDeCompetenciaNova => AvisoDeCompetenciaNova.Length > 0;

    public AsyncRelayCommand AtualizarCommand { get; }
    /// <summary>A tela usa isto para dizer se o servidor respondeu.</summary>
    public bool UltimaAtualizacaoRespondeu { get; private set; }

    /// <summary>Traz as competências que faltam, na mão. O que NÃO vier continua aparecendo como "—" depois,
    /// nunca como zero e nunca como "IPCA puro" embutido: aqui não sai valor até a série ter o mês inteiro.</summary>
    public async Task AtualizarSeriesAsync()
    {
        // Reset first so that an early return without a service also reports that the server did
        // not answer.
        UltimaAtualizacaoRespondeu = false;
        if (_atualizador is null)
        {
            Resultado = "O endereço do serviço não está configurado no BRABELIX, então não há de onde baixar " +
                        "as séries. O que está na base continua valendo.";
            return;
        }
        var laudo = await _atualizador.AtualizarIndicesAsync(_agoraIso ?? DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
        // The reply branches are checked in order: no answer, an answer with nothing published,
        // everything refused, then the counts of what came in.
        UltimaAtualizacaoRespondeu = laudo.Data != "—"; // "—" marca a falta de resposta, do AtualizadorDeSerieService
        Resultado =
            laudo.Data == "—" ? "Não foi possível falar com o servidor do BRABELIX agora. Nada mudou: as competências que você já tinha continuam inteiras, e nenhuma foi retirada."
            : laudo.Recebidos == 0 ? "O servidor do BRABELIX respondeu, mas ainda não tem nenhuma competência publicada. Nada mudou aqui — e o que falta continua aparecendo como «—», nunca como zero."
            : (laudo.Novos + laudo.Revisados) == 0
                ? "O servidor do BRABELIX mandou " + Plural.De(laudo.Recebidos, "linha", "linhas") + " e NENHUMA entrou: " + Plural.De(laudo.Recusados, "recusada", "recusadas") + " " +
                  "por não serem do vocabulário desta versão. Nada foi alterado, nem a data da série."
                : Plural.De(laudo.Novos, "competência nova", "competências novas")
                  + " e " + Plural.De(laudo.Revisados, "revisada", "revisadas") + " pela fonte"
                  + (laudo.Recusados > 0 ? " · " + Plural.De(laudo.Recusados, "recusada", "recusadas") + " por não serem do vocabulário" : "") + ".";
        // Reloading also raises the change notices, so the screen shows the new measurement after
        // the update.
        Recarregar();
    }

    /// <summary>Sem a série, a tela diz ISSO — não oito zeros e um "—" espalhados, que é como se lia antes.</summary>
    public bool SemSeries => _conn.QuerySingleOrDefault<string>(
        "SELECT max(competencia) FROM serie_ipca_grupo") is null;
    public bool ComSeries => !SemSeries;

    public string IpcaFmt => _projecao.IpcaAcumulado(De, Ate) is { } i ? i.ToString("P2", Br) : "—";

    /// <summary>No cartão: a janela já aparece no título dele; repeti-la aqui é o que empurrava o botão pra fora.</summary>
    public string MotivoCurto
    {
        get
        {
            var m = _m;
            // Only a reason given while history is short gets the short wording; with twelve
            // months the full reason is kept.
            if (m?.Motivo is null || m.MesesDeHistorico >= 12) return Motivo;
            // With 9 months of history this reads "Faltam 3 meses".
            return "Faltam " + Plural.De(12 - m.MesesDeHistorico, "mês", "meses")
                 + " de histórico para medir a sua cesta. Enquanto isso, vale o IPCA cheio.";
        }
    }
    /// <summary>O cartão mostra isto; no Demonstrativo a Firmeza da medida já sai, e lá fica pleno — duas verdades.</summary>
    public string DescarteCurtoFmt
    {
        get
        {
            var d = _m?.Descarte;
            if (d is null || !d.TemAlgo) return "";
            return Plural.De(d.Total, "lançamento", "lançamentos") + " de saída (" +
                   d.ValorTotal.ToString("C2", Br) + ") ficaram fora da cesta.";
        }
    }

    /// <summary>Como a medida veio ao mundo — só o rótulo; o motivo e o número ficam no Demonstrativo.</summary>
    public static string RotuloDaFirmeza(FirmezaDaCesta f) => f switch
    {
        FirmezaDaCesta.Provisoria  => "estimativa provisória",
        FirmezaDaCesta.Razoavel    => "razoável",
        FirmezaDaCesta.Boa         => "boa",
        FirmezaDaCesta.Firme       => "firme",
        _ => "",
    };
    /// <summary>A firmeza da medida como frase (rótulo + contagem); "" sem inflação pessoal.</summary>
    public string FirmezaFmt
    {
        get
        {
            var m = _m;
            if (m is null || !m.TemInflacaoPessoal) return "";
            return m.Provisoria
                ? $"Firmeza da medida: {RotuloDaFirmeza(m.Firmeza)} ({m.MesesDeHistorico} de 12 meses)"
                : $"Firmeza da medida: {RotuloDaFirmeza(m.Firmeza)} (12 meses fechados)";
        }
    }
    public bool TemFirmeza => FirmezaFmt.Length > 0;

    /// <summary>Chama a atenção e diz o que segue valendo (spec maio 2026, menos de 12 meses).</summary>
    public string AvisoProvisoriaFmt
    {
        get
        {
            var m = _m;
            if (m is null || !m.Provisoria) return "";
            return "Com menos de 12 meses, despesa anual (IPVA, matrícula, IPTU) pode pesar demais. " +
                   "Metas e a projeção de independência seguem no IPCA até a sua cesta completar 12 meses.";
        }
    }
    public bool TemAvisoProvisoria => AvisoProvisoriaFmt.Length > 0;
    public bool Provisoria => _m?.Provisoria == true;

    public void Recarregar()
    {
        // The measurement is replaced before the groups are rebuilt, because every formatted
        // property reads from it.
        _m = _svc.MedirProvisoria(De, Ate);
        Grupos.Clear();
        // A árvore do IPCA é POR JANELA (spec aditivo maio 2026 §6): a medida diz quantos ramos separam o
        // seu gasto de Alimentação do IPCA Principal — mas SÓ essa janela tem pai/filho. Sem ela (base de
        // antes do grupo Pessoais, ou série que o IBGE reclassificou), NADA disto aparece: cai no achatado.
        var arvore = new ArvoreDoIpcaService(_conn);
        // The tree is checked once per window; when absent each group gets a null tree and the
        // list stays flat.
        var temArvore = arvore.TemArvore(De, Ate);
        foreach (var p in _m.Pesos)
            Grupos.Add(new LinhaDoGrupo(p)
            {
                Arvore = temArvore ? new ArvoreDoGrupo(p.Grupo, pai => arvore.Filhos(pai, De, Ate)) : null,
            });
        // Todos os campos que dependem de _m têm de ser avisados, ou a tela fica na medida ANTERIOR:
        // atualizar a série e não mudar o número leria como "nada mudou", que é exatamente o que aconteceu.
        foreach (var p in new[] { nameof(CarimboFmt), nameof(AvisoDeCompetenciaNova), nameof(TemAvisoDeCompetenciaNova) })
            OnPropertyChanged(p);
        foreach (var p in new[] { nameof(InflacaoPessoalFmt), nameof(VariacaoDoGastoFmt), nameof(GastoNoMesInicialFmt), nameof(GastoNoMesFinalFmt), nameof(Motivo), nameof(TemMotivo), nameof(TemResultado), nameof(TemMedidas), nameof(DescarteFmt), nameof(TemDescarte),
            nameof(JanelaFmt), nameof(SemSeries), nameof(ComSeries), nameof(IpcaFmt), nameof(MotivoCurto), nameof(DescarteCurtoFmt),
            nameof(FirmezaFmt), nameof(TemFirmeza), nameof(AvisoProvisoriaFmt), nameof(TemAvisoProvisoria), nameof(Provisoria) })
            OnPropertyChanged(p);
    }

    private static readonly CultureInfo Br = new("pt-BR");
}

/// <summary>
/// Uma linha do Kakeibo: a fatia, a pergunta dela e o quanto do gasto do período ela leva.
/// </summary>
public sealed class LinhaKakeibo
{
    public LinhaKakeibo(BRABELIX.Data.Services.FatiaKakeibo f, decimal total)
    {
        F = f;
        Total = total;
    }
    public BRABELIX.Data.Services.FatiaKakeibo F { get; }
    public string Rotulo => F.Rotulo;
    public string Pergunta => F.Pergunta;
    public string ValorFmt => F.Valor.ToString("C2", Br);
    private decimal Total { get; }
    /// <summary>A fatia sobre o gasto do período; fora de 0–100% sai "—".</summary>
    public string FatiaFmt => Total > 0m && F.Valor / Total is var p && p is >= 0m and <= 1m ? p.ToString("P1", Br) : "—";
    /// <summary>
    /// The bar is clamped to 0–260 pixels, so a share over 100% never draws wider than the column;
    /// a total of zero or less gives no bar.
    /// </summary>
    public double Largura => Total <= 0m ? 0 : Math.Clamp((double)(F.Valor / Total), 0, 1) * 260.0;

    private static readonly CultureInfo Br = new("pt-BR");
}

/// <summary>
/// Uma fatia do orçamento: o planejado, o realizado e o desvio entre eles.
/// </summary>
public sealed class LinhaFatia(FatiaDoOrcamento f, bool temRenda, bool temPlano)
{
    public FatiaDoOrcamento F { get; } = f;
    private bool TemRenda { get; } = temRenda;
    private bool TemPlano { get; } = temPlano;
    public string Rotulo => F.Rotulo;
    public string Explicacao => F.Explicacao;
    public string PlanejadoFmt => TemPlano ? F.PercentualPlanejado.ToString("P2", Br) : "—";
    public string PlanejadoValorFmt => TemPlano && TemRenda ? F.ValorPlanejado.ToString("C2", Br) : "—";
    public string RealizadoValorFmt => F.ValorRealizado.ToString("C2", Br);
    public string RealizadoFmt => TemRenda ? F.PercentualRealizado.ToString("P2", Br) : "—";
    /// <summary>
    /// The deviation is stored as a fraction and shown in points: 0.035 becomes "+3,50 pts".
    /// </summary>
    public string DesvioFmt => TemRenda && TemPlano
        ? (F.DesvioEmPontos >= 0m ? "+" : "") + (F.DesvioEmPontos * 100m).ToString("N2", Br) + " pts"
        : "—";
    public bool Estourou => TemRenda && TemPlano && F.Estourou;

    private static readonly CultureInfo Br = new("pt-BR");
}

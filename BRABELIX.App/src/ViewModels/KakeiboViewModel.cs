/*
 * Shows one month's money in two separate readings: kakeibo consumption groups and a
 * percent-of-income budget, plus the plan that applies to that month. Recarregar does most of the
 * work. It reads the kakeibo view, the budget comparison, the bridge between them and today's net
 * worth, caches them in _v, _c, _ponte and _r, refills Grupos and Fatias, and loads the plan in
 * effect into the four percent fields. The formatted properties only read those caches, so they
 * change only when Recarregar raises its notifications. SalvarPlano checks the fields and the
 * start month, writes the plan and reloads. Exceptions inside both methods are caught and shown as
 * text in Resultado.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Duas medidas morando juntas, sem se misturar:
///  — o Kakeibo (quatro grupos em que todo gasto de consumo cai);
///  — o orçamento percentual (quatro fatias da RENDA, em pontos percentuais).
/// O plano nasce vazio — o BRABELIX não crava percentual nenhum.
/// </summary>
public sealed class KakeiboViewModel : ViewModelBase, IHospedadaNoMes
{
    /// <summary>
    /// Setting this also refreshes ForaDoOrcamentoFmt, because that text leaves out the
    /// uncategorized-entries reason while EmOMes is true.
    /// </summary>
    public bool EmOMes
    {
        get => _emOMes;
        set { if (SetProperty(ref _emOMes, value)) OnPropertyChanged(nameof(ForaDoOrcamentoFmt)); }
    }
    /// <summary>
    /// The two values of ParteNoMes that show only one pane; MostraKakeibo and MostraRenda compare
    /// against them.
    /// </summary>
    public const string ParteRenda = "renda";
    public const string ParteKakeibo = "kakeibo";
    private bool _emOMes;
    private readonly KakeiboService _kakeibo;
    private readonly OrcamentoPercentualService _orc;
    private readonly PatrimonioService _patrimonio;
    /// <summary>
    /// Local date as "yyyy-MM-dd". Its first seven characters give the starting competência, and it
    /// is passed as both dates of the net-worth snapshot.
    /// </summary>
    private readonly string _hojeIso;
    /// <summary>
    /// Produces the timestamp stored with each saved plan.
    /// </summary>
    private readonly Func<string> _agoraIso;
    private bool _planoAberto;

    private string _competencia;
    private string? _perfilEscolhido;
    private PlanoEmVigor? _emVigor;
    private string? _resultado;
    /// <summary>
    /// Caches filled by Recarregar and read by every formatted property: view, ritual, comparison
    /// and bridge.
    /// </summary>
    private VisaoKakeibo? _v;
    private RitualDoKakeibo? _r;
    private ComparacaoDoOrcamento? _c;
    private PonteDoMes? _ponte;

    /// <summary>
    /// The long explanation of the two readings; the footer binds to the one-line DoisOlharesLinha
    /// through DoisOlharesTxt.
    /// </summary>
    public const string DoisOlhares = "Dois olhares sobre o mesmo dinheiro, com o mesmo objetivo: o kakeibo pergunta que tipo de decisão foi cada gasto (sobrevivência, opcional, cultura, extra); o orçamento pergunta quanto da renda vai para cada fatia (essencial, lazer, compromisso, investimento). Um mesmo gasto aparece nos dois, cada um com a sua pergunta — os números de um não se somam aos do outro.";
    public const string DoisOlharesLinha = "Dois olhares sobre o mesmo dinheiro, com o mesmo objetivo: o kakeibo e o orçamento. Detalhes na Ajuda (F1).";

    public ObservableCollection<LinhaKakeibo> Grupos { get; } = new();
    /// <summary>
    /// A parte de cima do mês: "" mostra as duas telas; "renda" e "kakeibo"
    /// mostram uma só, cheia.
    /// </summary>
    public string ParteNoMes
    {
        get => _parteNoMes;
        // A null value is stored as "", which shows both panes.
        set { if (SetProperty(ref _parteNoMes, value ?? "")) { OnPropertyChanged(nameof(MostraKakeibo)); OnPropertyChanged(nameof(MostraRenda)); } }
    }
    private string _parteNoMes = "";
    private string _pctEssencial = "";
    private string _pctLazer = "";
    private string _pctCompromisso = "";
    private string _pctInvestimento = "";

    /// <summary>
    /// Any value other than the two constants, "" included, leaves both panes visible.
    /// </summary>
    public bool MostraKakeibo => _parteNoMes != ParteRenda;
    public bool MostraRenda => _parteNoMes != ParteKakeibo;

    /// <summary>
    /// For example (2026, 9) gives "2026-09". Setting Competencia alone does not reload, so this
    /// calls Recarregar itself.
    /// </summary>
    public void IrParaMes(int ano, int mes)
    {
        Competencia = $"{ano:0000}-{mes:00}";
        Recarregar();
    }

    public ObservableCollection<LinhaFatia> Fatias { get; } = new();

    public KakeiboViewModel(SqliteConnection conn,
                            string? hojeIso = null, Func<string>? agoraIso = null)
    {
        // Both clocks can be passed in. The default timestamp is UTC in round-trip "O" form, while
        // the default date below is local.
        _agoraIso = agoraIso ?? (() => DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));

        _hojeIso = hojeIso ?? DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        _kakeibo = new KakeiboService(conn);
        _orc = new OrcamentoPercentualService(conn);
        _patrimonio = new PatrimonioService(conn);
        // "2026-09-15" gives "2026-09". A hojeIso shorter than seven characters throws here.
        _competencia = _hojeIso[..7];
        Perfis = new ObservableCollection<string>(OrcamentoPercentualService.Perfis.Select(p => p.Nome));

        RecarregarCommand = new RelayCommand(Recarregar);
        AplicarPerfilCommand = new RelayCommand(AplicarPerfil);
        SalvarPlanoCommand = new RelayCommand(SalvarPlano);
        // Must run before _planoAberto is set, because SemPlano reads the comparison that
        // Recarregar caches in _c.
        Recarregar();
        // Fechado só o que já aparece cheio na tela: dois blocos abertos não cabem
        // na altura e mandam a rolagem embora do que importa. O aberto é o plano
        // quando NÃO há plano — que aí É a matéria do mês.
        _planoAberto = SemPlano;
    }

    /// <summary>
    /// Só muda quem exibe: é um espelho do que foi calculado, nunca dado.
    /// </summary>
    public bool PlanoAberto { get => _planoAberto; set => SetProperty(ref _planoAberto, value); }

    /// <summary>
    /// Changing this does not reload the data; IrParaMes and RecarregarCommand do.
    /// </summary>
    public string Competencia { get => _competencia; set => SetProperty(ref _competencia, value); }

    /// <summary>
    /// A soma é a prova em tempo real: cada tecla recalcula a soma e o perfil.
    /// </summary>
    private void Digitou()
    {
        // Only the sum and profile texts depend on the typed fields, so nothing else is refreshed
        // per keystroke.
        OnPropertyChanged(nameof(SomaFmt));
        OnPropertyChanged(nameof(PerfilFmt));
    }
    /// <summary>
    /// Digitou runs even when SetProperty reports no change, which is harmless because it only
    /// raises notifications.
    /// </summary>
    public string PctEssencial { get => _pctEssencial; set { SetProperty(ref _pctEssencial, value); Digitou(); } }
    public string PctLazer { get => _pctLazer; set { SetProperty(ref _pctLazer, value); Digitou(); } }
    public string PctCompromisso { get => _pctCompromisso; set { SetProperty(ref _pctCompromisso, value); Digitou(); } }
    public string PctInvestimento { get => _pctInvestimento; set { SetProperty(ref _pctInvestimento, value); Digitou(); } }
    public string? PerfilEscolhido
    {
        get => _perfilEscolhido;
        set
        {
            // Choosing a profile fills the four fields. Choosing the same name again, or clearing
            // to null, leaves the fields untouched.
            if (SetProperty(ref _perfilEscolhido, value) && value is not null) AplicarPerfil();
            OnPropertyChanged(nameof(PerfilFmt));
        }
    }

    /// <summary>
    /// "2026-09" gives "set/2026". Anything else is returned unchanged, including a month outside
    /// 1..12.
    /// </summary>
    private static string MesAno(string competencia) =>
        competencia.Length == 7 && int.TryParse(competencia[5..], out var mes) && mes is >= 1 and <= 12
            ? MesesCurtos[mes - 1] + "/" + competencia[..4]
            : competencia;

    /// <summary>
    /// O PLANO EM VIGOR: o plano VALE a partir da competência em que se grava, e
    /// continua valendo até outro ser gravado.
    /// </summary>
    public string PlanoEmVigorFmt
    {
        get
        {
            var pv = _emVigor;
            if (pv is null) return "";
            // A name starting with "perfil " is shown in parentheses, any other name after a
            // colon, and a null name adds nothing.
            var nome = OrcamentoPercentualService.NomeDoPlano(pv.Perfil, pv.Percentuais);
            return $"Plano em vigor desde {MesAno(pv.Vigencia)}{(nome is null ? "" : nome.StartsWith("perfil ", StringComparison.Ordinal) ? $" ({nome})" : $": {nome}")}. " +
                   "Ele vale para os meses seguintes até você gravar outro.";
        }
    }

    public bool TemPlanoEmVigor => _emVigor is not null;

    /// <summary>
    /// A vigência: a competência (YYYY-MM) em que o plano passa a valer. Nasce igual à
    /// competência olhada — gravar o plano em janeiro o coloca em vigor a partir de janeiro.
    /// </summary>
    public string ValeAPartirDe
    {
        get => _valeAPartirDe;
        set => SetProperty(ref _valeAPartirDe, value);
    }

    private string _valeAPartirDe = "";

    /// <summary>
    /// Lê a vigência que o usuário digitou: "MM/AAAA" (como mostramos) ou "AAAA-MM"
    /// (o que o SQLite exige). Fora disso, é uma frase de aviso, nunca uma exceção.
    /// </summary>
    private static string? CompetenciaDe(string texto)
    {
        // Null is read as empty, so the method never throws and returns null for anything it
        // cannot read.
        var t = (texto ?? "").Trim();
        // "09/2026" gives "2026-09".
        if (t.Length == 7 && t[2] == '/'
            && int.TryParse(t[..2], out var mm) && int.TryParse(t[3..], out var aa)
            && mm is >= 1 and <= 12)
            return $"{aa:0000}-{mm:00}";
        // "2026-09" is accepted as is only when DataCalendario.EhCompetencia agrees.
        if (t.Length == 7 && t[4] == '-' && DataCalendario.EhCompetencia(t)) return t;
        return null;
    }

    private void MostrarPlanoEmVigor()
    {
        // Looks up the plan that applies to the viewed month. It can come from an earlier month,
        // since a plan stays valid until another is saved.
        _emVigor = _orc.EmVigor(Competencia);
        if (_emVigor is { } pv)
        {
            // Os percentuais do plano em vigor viram os campos que ESTÃO na tela: um
            // Salvar sem mexer em nada manteria o mesmo plano.
            string Pct(string n) => pv.Percentuais.TryGetValue(n, out var v) ? (v * 100m).ToString("N2", Br) : "";
            // Writes the backing fields directly so that neither Digitou nor the PerfilEscolhido
            // setter runs; that setter would call AplicarPerfil and overwrite these values. When
            // no plan is in effect, the fields keep what they held.
            _pctEssencial    = Pct("essencial");
            _pctLazer        = Pct("lazer");
            _pctCompromisso  = Pct("compromisso");
            _pctInvestimento = Pct("investimento");
            // Keeps the saved profile name only if it is still one of the listed profiles.
            _perfilEscolhido = pv.Perfil is not null && Perfis.Contains(pv.Perfil) ? pv.Perfil : null;
        }
        // O campo vem preenchido com o mês olhado, no feitio que o usuário leu na tela.
        if (Competencia.Length == 7) _valeAPartirDe = $"{Competencia[5..]}/{Competencia[..4]}";
        // The backing fields above bypassed the setters, so every affected binding is notified
        // here.
        foreach (var p in new[] { nameof(PctEssencial), nameof(PctLazer), nameof(PctCompromisso), nameof(PctInvestimento),
                                  nameof(PerfilEscolhido), nameof(PerfilFmt), nameof(SomaFmt),
                                  nameof(PlanoEmVigorFmt), nameof(TemPlanoEmVigor), nameof(ValeAPartirDe) })
            OnPropertyChanged(p);
    }

    public ObservableCollection<string> Perfis { get; }

    public RelayCommand RecarregarCommand { get; }
    public RelayCommand AplicarPerfilCommand { get; }
    public RelayCommand SalvarPlanoCommand { get; }

    public string? Resultado { get => _resultado; private set => SetProperty(ref _resultado, value); }

    /// <summary>
    /// False before any view has loaded, so the empty-month message cannot appear before data
    /// exists.
    /// </summary>
    public bool MesVazio => _v is not null && !_v.TemLancamento;

    /// <summary>
    /// A competência por extenso em toda frase que a usa.
    /// Se o valor vier numa forma que o FichaDeApuracao não reconhece, mostra o bruto.
    /// </summary>
    private string CompetenciaPorExtenso
    {
        get
        {
            // Tries the long form from FichaDeApuracao and falls back to the raw competência when
            // parsing fails or the text comes back empty.
            if (Competencia.Length == 7 && int.TryParse(Competencia[..4], out var ano) &&
                int.TryParse(Competencia[5..], out var mes))
            {
                var texto = FichaDeApuracao.Competencia(ano, mes);
                if (texto is { Length: > 0 })
                    return texto;
            }
            return Competencia;
        }
    }

    public string MesVazioFmt => MesVazio
        ? $"Nenhum lançamento em {CompetenciaPorExtenso}. " +
          "Isso não quer dizer que você não gastou: importe o extrato do mês ou lance à mão."
        : "";

    // O texto que explica as duas telas de uma vez só, para ficar no rodapé o tempo todo.
    public string DoisOlharesTxt => DoisOlharesLinha;

    /// <summary>Saídas e entradas separadas, nunca somadas.</summary>
    private static string Pernas(decimal saiu, decimal entrou)
    {
        // With 10 out and 0 in, this gives "R$ 10,00 saíram". With both at zero it gives "R$
        // 0,00".
        var partes = new List<string>();
        if (saiu != 0m) partes.Add(saiu.ToString("C2", Br) + " saíram");
        if (entrou != 0m) partes.Add(entrou.ToString("C2", Br) + " entraram");
        return partes.Count == 0 ? "R$ 0,00" : string.Join(" e ", partes);
    }

    public string TotalFmt => _v is { TemLancamento: true }
        ? _v.TotalDeConsumo.ToString("C2", Br)
        : "—";

    public string ForaDoConsumoFmt
    {
        get
        {
            // Each reason is added only when its amount or flag is present; with none, the whole
            // sentence is omitted.
            if (_v is not { TemLancamento: true }) return "";
            var motivos = new List<string>();
            if (_v.ForaQueSaiu != 0m)
                motivos.Add(_v.ForaQueSaiu.ToString("C2", Br) + " saíram da conta e não são consumo (aporte, parcela, imposto, dinheiro trocando de bolso)");
            if (_v.ForaQueEntrou != 0m)
                motivos.Add(_v.ForaQueEntrou.ToString("C2", Br) + " entraram na conta e não são consumo (resgate, estorno de parcela, devolução de imposto)");
            if (_v.TemSemClassificacao)
                motivos.Add(Pernas(_v.SemClasseQueSaiu, _v.SemClasseQueEntrou) + " em " + Plural.De(_v.LancamentosSemClassificacao, "lançamento", "lançamentos") + " que ficaram fora dos quatro grupos porque a categoria ainda não tem classificação de kakeibo — não somei ao «Extra» para não inventar");
            if (_v.TemDataImpossivel)
                motivos.Add($"{_v.ValorComDataImpossivel.ToString("C2", Br)} em {_v.LancamentosComDataImpossivel} " + "lançamentos com data impossível ficaram fora de tudo — corrija a data no extrato");
            if (motivos.Count == 0) return "";
            return "Por que os quatro grupos não somam o seu extrato: " + string.Join(" · ", motivos) + ".";
        }
    }

    public string QuantoTenhoFmt => _r?.QuantoTenho is { } t ? t.ToString("C2", Br) : "—";
    public string QuantoQueroPouparFmt => _r?.QuantoQueroPoupar is { } q ? q.ToString("C2", Br) : "—";

    /// <summary>
    /// Relies on _r having been rebuilt in the same Recarregar as _v.
    /// </summary>
    public string QuantoGasteiFmt => _v is { TemLancamento: true }
        ? _r!.QuantoGastei.ToString("C2", Br)
        : "—";

    public string QuartaPerguntaFmt => _r?.PerguntaQueSobra ?? "";

    /// <summary>
    /// False while _c is null, so nothing is claimed before the comparison loads.
    /// </summary>
    public bool SemPlano => _c is { TemPlano: false };

    public string SemPlanoFmt => SemPlano
        ? "Ainda não há plano para esta competência. O BRABELIX não crava percentual nenhum: escolha um perfil como ponto de partida ou digite os seus — 50/30/20 e 65/20/15 são convenção, não lei, e nenhum deles sabe como você quer viver."
        : "";

    public string PerfilFmt
    {
        get
        {
            // When all four fields parse, a profile matching those exact fractions replaces the
            // one chosen. If none matches and NomeDoPlano still names the plan, that name is shown
            // saying the profile's source no longer applies. If any field fails to parse, the
            // chosen profile is shown as is.
            var escolhido = OrcamentoPercentualService.Perfis.FirstOrDefault(x => x.Nome == PerfilEscolhido);
            if (escolhido is null) return "";
            var lidos = Lidos().ToList();
            if (lidos.All(x => x.Ok))
            {
                var lido = lidos.ToDictionary(x => x.Natureza, x => x.Valor / 100m);
                var pelasFatias = OrcamentoPercentualService.PerfilDasFatias(lido);
                if (pelasFatias is not null)
                    escolhido = pelasFatias;
                else if (OrcamentoPercentualService.NomeDoPlano(escolhido.Nome, lido) is { } novo)
                    return char.ToUpperInvariant(novo[0]) + novo[1..] + ": as fatias mudaram, então a fonte do perfil não vale para elas.";
            }
            return $"{escolhido.Nome} — fonte: {escolhido.Fonte}. {escolhido.Nota}";
        }
    }

    public string SomaFmt
    {
        get
        {
            // Lidos is enumerated twice, each time reading the current fields. An unreadable field
            // counts as 0 in the sum, but the text then shows "—".
            var soma = OrcamentoPercentualService.Soma(Lidos().Select(x => x.Valor));
            // Only an exact 100 closes: 65 + 20 + 15 + 0 passes, and 99,99 gets the warning. The
            // sum is divided by 100 because P2 multiplies by 100.
            return Lidos().Any(x => !x.Ok) ? "—"
                : $"Soma: {(soma / 100m).ToString("P2", Br)}" +
                  (soma == 100m ? " (fecha)" : " A soma precisa fechar 100,00%");
        }
    }

    public string RendaFmt => _c is { TemRenda: true }
        ? _c.Renda.ToString("C2", Br)
        : "—";

    /// <summary>Sem renda, dividir é errado (por zero ou por quase nada) — e o
    /// erro parece um percentual.</summary>
    public bool SemRenda => _c is { TemLancamento: true, TemRenda: false };

    public string SemRendaFmt => SemRenda
        ? "Não há receita lançada nesta competência: sem renda não há percentual a comparar (dividir por zero não é «0%», é ausência). Os valores em reais continuam válidos."
        : "";

    public string RealizadoTotalFmt => _c is { TemLancamento: true }
        ? "Realizado no mês: " + _c.TotalRealizado.ToString("C2", Br)
        : "";

    /// <summary>
    /// A ponte: consumo do kakeibo → REALIZADO do orçamento, com os motivos.
    /// </summary>
    public string PonteFmt
    {
        get
        {
            // Empty unless the bridge and comparison are loaded, the month has entries and the
            // bridge has at least one part.
            if (_ponte is null || _c is null || !_c.TemLancamento || !_ponte.TemParcela) return "";
            var linhas = new List<string>
            {
                "Do quanto gastei ao realizado: consumo pelos quatro grupos " + _ponte.Consumo.ToString("C2", Br)
            };
            foreach (var p in _ponte.Parcelas)
            {
                // Lists at most four categories and adds ", …" when there are more.
                var cats = p.Categorias.Count == 0 ? ""
                    : " (" + string.Join(", ", p.Categorias.Take(4)) + (p.Categorias.Count > 4 ? ", …" : "") + ")";
                // The sign comes from Valor and the amount is printed as an absolute value, so
                // -120 appears as "− R$ 120,00 de …".
                linhas.Add($"{(p.Valor >= 0 ? "+" : "−")} {Math.Abs(p.Valor).ToString("C2", Br)} de {p.Motivo}{cats}");
            }
            linhas.Add("= " + _ponte.Realizado.ToString("C2", Br) + ", o realizado do plano.");
            return string.Join("\n", linhas);
        }
    }

    /// <summary>
    /// Builds the whole bridge text again just to test whether it is empty.
    /// </summary>
    public bool TemPonte => PonteFmt.Length > 0;

    /// <summary>
    /// Fora das fatias — não é "fora da renda": orçar um estorno como fatia seria
    /// contar renda duas vezes.
    /// </summary>
    public string ForaDoOrcamentoFmt
    {
        get
        {
            if (_c is not { TemLancamento: true }) return "";
            var motivos = new List<string>();
            if (_c.ForaQueSaiu != 0m)
                motivos.Add(_c.ForaQueSaiu.ToString("C2", Br) + " saíram e não se orçam por percentual da renda (imposto, multa, entrada de financiamento, dinheiro trocando de bolso)");
            if (_c.ForaQueEntrou != 0m)
                motivos.Add(_c.ForaQueEntrou.ToString("C2", Br) + " entraram e não são renda a orçar (estorno de imposto ou de parcela, dinheiro voltando de bolso)");
            // The uncategorized reason is hidden while EmOMes is true.
            if (_c.TemSemCategoria && !EmOMes)
                motivos.Add(Pernas(_c.SemCategoriaQueSaiu, _c.SemCategoriaQueEntrou) + " em " + Plural.De(_c.LancamentosSemCategoria, "lançamento", "lançamentos") + " sem categoria ficaram fora das quatro fatias — categorize-os no extrato");
            if (_c.TemSemClassificacao)
                motivos.Add(Pernas(_c.SemClasseQueSaiu, _c.SemClasseQueEntrou) + " em " + Plural.De(_c.LancamentosSemClassificacao, "lançamento", "lançamentos") + " ficaram fora das quatro fatias porque a categoria ainda não tem natureza de orçamento");
            if (motivos.Count == 0) return "";
            return "Por que as quatro fatias não somam o seu extrato: " + string.Join(" · ", motivos) + ". O que sobra da renda continua na sua conta: orçamento não é obrigação de gastar.";
        }
    }

    public string GuardRail
    {
        get
        {
            // Needs both a plan and income; without either there is no planned percentage to
            // compare.
            if (_c is not { TemPlano: true, TemRenda: true }) return "";
            var estouradas = _c.Estouradas.ToList();
            if (estouradas.Count == 0) return "Nenhuma fatia passou do planejado nesta competência.";
            var linhas = estouradas.Select(f =>
                $"{f.Rotulo}: planejou {f.PercentualPlanejado.ToString("P2", Br)}, está em {f.PercentualRealizado.ToString("P2", Br)} " +
                $"({(f.DesvioEmPontos * 100m).ToString("N2", Br)} pontos acima)");
            return string.Join(" · ", linhas) + ". Isto é um retrato, não um bloqueio: nada aqui impede um lançamento, e um mês atípico não é um erro.";
        }
    }

    public bool TemGuardRail => GuardRail.Length > 0;

    private void AplicarPerfil()
    {
        // Goes through the public setters, so Digitou runs for each field, unlike the direct
        // writes in MostrarPlanoEmVigor.
        var perfil = OrcamentoPercentualService.Perfis.FirstOrDefault(x => x.Nome == PerfilEscolhido);
        if (perfil is null)
        {
            Resultado = "Escolha um perfil para preencher os campos.";
            return;
        }
        PctEssencial = (perfil.Percentuais["essencial"] * 100m).ToString("N2", Br);
        PctLazer = (perfil.Percentuais["lazer"] * 100m).ToString("N2", Br);
        PctCompromisso = (perfil.Percentuais["compromisso"] * 100m).ToString("N2", Br);
        PctInvestimento = (perfil.Percentuais["investimento"] * 100m).ToString("N2", Br);
        // Clears any earlier validation message once the fields are filled.
        Resultado = null;
        foreach (var p in new[] { nameof(PerfilFmt), nameof(SomaFmt) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// A lazy iterator in a fixed slice order. Each enumeration reads the fields again, so results
    /// reflect the latest typing.
    /// </summary>
    private IEnumerable<(string Natureza, decimal Valor, bool Ok)> Lidos()
    {
        yield return Ler("essencial", PctEssencial);
        yield return Ler("lazer", PctLazer);
        yield return Ler("compromisso", PctCompromisso);
        yield return Ler("investimento", PctInvestimento);
    }

    private static (string Natureza, decimal Valor, bool Ok) Ler(string natureza, string texto)
    {
        // A failed read yields 0 with Ok false; callers decide how to treat it.
        var lido = DinheiroDigitado.LerTaxa(texto);
        return (natureza, lido.EhOk ? lido.Valor : 0m, lido.EhOk);
    }

    private void SalvarPlano()
    {
        try
        {
            // Runs before any validation; whatever it throws ends up in Resultado through the
            // catch below.
            ExigirEscrita();
            var lidos = Lidos().ToList();
            // When every field is valid, FirstOrDefault returns the default tuple with a null
            // Natureza, which is what the next check tests.
            var invalido = lidos.FirstOrDefault(x => !x.Ok);
            if (invalido.Natureza is not null)
            {
                var digitado = (invalido.Natureza switch
                {
                    "essencial" => PctEssencial,
                    "lazer" => PctLazer,
                    "compromisso" => PctCompromisso,
                    _ => PctInvestimento
                }) ?? "";
                // An empty field and an unreadable field get different messages, and neither fills
                // in a value.
                Resultado = string.IsNullOrWhiteSpace(digitado)
                    ? NaturezaDoOrcamento.Rotulo(invalido.Natureza) + ": informe o percentual (ex.: 65,00). O BRABELIX não preenche por você."
                    : NaturezaDoOrcamento.Rotulo(invalido.Natureza) + ": «" + digitado.Trim() + "» não é um percentual: use um número de 0 a 100 (ex.: 65,00).";
                return;
            }
            // The start month is read only after all four percentages have passed.
            var vigencia = CompetenciaDe(ValeAPartirDe);
            if (vigencia is null)
            {
                Resultado = "Vale a partir de: informe o mês e o ano (ex.: 09/2026).";
                return;
            }
            // Typed percentages are stored as fractions, so "65,00" becomes 0,65, along with the
            // chosen profile and the timestamp.
            _orc.Salvar(lidos.ToDictionary(x => x.Natureza, x => x.Valor / 100m), vigencia, PerfilEscolhido, _agoraIso());
            // Recarregar clears Resultado and reloads the fields from the plan now in effect, so
            // the success message must be set after it.
            Recarregar();
            Resultado = "Plano gravado: vale de " + MesAno(vigencia) + " em diante, até você gravar outro.";
            OnPropertyChanged(nameof(Resultado));
        }
        catch (Exception e)
        {
            // Cuts the " (Parameter …)" suffix that ArgumentException adds to its message.
            Resultado = e.Message.Split(" (Parameter")[0];
        }
    }

    private void Recarregar()
    {
        try
        {
            // All three reads happen before the lists are cleared, so a failure here leaves the
            // previous groups, slices and caches in place.
            var visao = _kakeibo.Visao(Competencia);
            var comparacao = _orc.Comparar(Competencia, null);
            var ponte = _kakeibo.Ponte(Competencia);
            Grupos.Clear();
            Fatias.Clear();
            _v = visao;
            _c = comparacao;
            _ponte = ponte;
            // The amount to save is the investment slice's planned value, and only when both a
            // plan and income exist.
            decimal? quantoQueroPoupar = _c.TemPlano && _c.TemRenda ? _c.Fatia("investimento")?.ValorPlanejado : null;
            // The snapshot date is set before consolidating, and both dates are today, so net
            // worth reflects today and not the viewed month.
            _patrimonio.HojeDoRetrato = _hojeIso;
            var patrimonio = _patrimonio.Consolidar(_hojeIso, _hojeIso);
            // No items gives null, which shows "—" rather than R$ 0,00.
            decimal? quantoTenho = patrimonio.Itens != 0 ? patrimonio.Total : null;
            _r = new RitualDoKakeibo(_v, quantoTenho, quantoQueroPoupar);
            Resultado = null;
            foreach (var grupo in _v.Grupos)
                Grupos.Add(new LinhaKakeibo(grupo, _v.TotalDeConsumo));
            foreach (var fatia in _c.Fatias)
                Fatias.Add(new LinhaFatia(fatia, _c.TemRenda, _c.TemPlano));
            // Runs last, after _c is set, so its fields match the plan for this competência.
            MostrarPlanoEmVigor();
        }
        catch (Exception e)
        {
            Resultado = e.Message.Split(" (Parameter")[0];
        }
        finally
        {
            // Runs after success and after failure alike, so bindings always reread the current
            // caches.
            foreach (var p in new[] { nameof(MesVazio), nameof(MesVazioFmt), nameof(TotalFmt), nameof(ForaDoConsumoFmt),
                                      nameof(QuantoTenhoFmt), nameof(QuantoQueroPouparFmt), nameof(QuantoGasteiFmt), nameof(QuartaPerguntaFmt),
                                      nameof(SemPlano), nameof(SemPlanoFmt), nameof(RendaFmt), nameof(SemRenda), nameof(SemRendaFmt),
                                      nameof(GuardRail), nameof(TemGuardRail), nameof(ForaDoOrcamentoFmt), nameof(RealizadoTotalFmt),
                                      nameof(PonteFmt), nameof(TemPonte), nameof(SomaFmt), nameof(PerfilFmt) })
                OnPropertyChanged(p);
        }
    }

    /// <summary>
    /// pt-BR formatting for every amount and percentage: C2 gives "R$ 1.234,56", and P2 gives
    /// "65,00%".
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");
    /// <summary>
    /// Indexed by month minus one in MesAno.
    /// </summary>
    private static readonly string[] MesesCurtos = { "jan", "fev", "mar", "abr", "mai", "jun", "jul", "ago", "set", "out", "nov", "dez" };
}

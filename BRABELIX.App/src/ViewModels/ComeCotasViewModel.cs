using BRABELIX.App.Services;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.Contracts;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

public sealed class ComeCotasViewModel : ViewModelBase
{
    /// <summary>A mesma telinha de sempre (Investimentos › Aplicações / renda
    /// fixa) mostrada numa aba desta página; a etiqueta é a da aba.</summary>
    public AbasDaRendaFixaViewModel Abas { get; init; } = null!;
    private readonly ComeCotasMotor _motor = new();
    private readonly ApuracaoSemestralFundoService? _ponte;
    private readonly Microsoft.Data.Sqlite.SqliteConnection? _conn;
    private readonly CotaDoFundoService? _cotas;
    private readonly ICotaFundoFonte? _fonteCotas;
    private readonly string? _agoraIso;
    private bool _buscandoCotas;
    private string _resultadoCotas = "";
    private string _resultadoGravar = "";
    private RelayCommand? _cmdApurarSemestreCommand;
    private RelayCommand? _cmdGravarSemestreCommand;
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    public ComeCotasViewModel(Microsoft.Data.Sqlite.SqliteConnection? conn = null,
                              ICotaFundoFonte? fonteCotas = null,
                              string? agoraIso = null, string? hojeIso = null)
    {
        // Ano e semestre já nascem no que está acontecendo.
        var hoje = HojeDaTela.De(hojeIso);
        _ano = hoje.Year;
        // Months 1 to 5 fall in the first semester and 6 to 12 in the second, so in December the
        // screen opens on the second semester of the current year, not on the next year's first.
        _semestre = hoje.Month <= 5 ? 1 : 2;
        // "Apurar e gravar o semestre" usa uma única conexão,
        // compartilhada pelos repositórios que a ponte exige.
        _ponte  = conn is null ? null : new ApuracaoSemestralFundoService(conn);
        // Both services come from the same connection, and without one both stay null; the search
        // and the recording paths then return early.
        _cotas  = conn is null ? null : new CotaDoFundoService(conn);
        _conn   = conn;
        _fonteCotas = fonteCotas;
        _agoraIso   = agoraIso;
        BuscarCotasCommand = new RelayCommand(async () =>
        {
            // The flag keeps a second click from starting another search while one is still
            // awaiting; the finally block always clears it, even after an exception.
            if (BuscandoCotas) return;
            BuscandoCotas = true;
            try { await BuscarCotasAsync(); }
            catch (Exception ex)
            {
                // Only the exception type name is shown, and nothing in the database is rolled
                // back here, because each date's fetch may already have stored its quotas.
                ResultadoCotas = "Não foi possível buscar as cotas agora (" +
                    ex.GetType().Name + "). O que está na base continua valendo.";
                NotificarCotas();
            }
            finally { BuscandoCotas = false; }
        });
    }

    // ----- Buscar cotas / confronto ----------------------------------------

    public bool BuscandoCotas
    {
        get => _buscandoCotas;
        private set => SetProperty(ref _buscandoCotas, value);
    }
    public bool TemFonteDeCotas => _fonteCotas != null;

    public RelayCommand BuscarCotasCommand { get; }

    public string ResultadoCotas
    {
        get => _resultadoCotas; private set => SetProperty(ref _resultadoCotas, value);
    }
    public bool TemResultadoCotas => ResultadoCotas.Length > 0;
    private void NotificarCotas() { OnPropertyChanged(nameof(ResultadoCotas)); OnPropertyChanged(nameof(TemResultadoCotas)); }

    /// <summary>Baixa, para todo fundo com aplicação ligada, as cotas das
    /// datas que o semestre precisa e apura de novo. Toda data volta com o
    /// porquê: o que não veio fica claro, nada inventado.</summary>
    public async System.Threading.Tasks.Task BuscarCotasAsync()
    {
        // With no connection there is no place to read funds or write quotas, so the search stays
        // silent and leaves the previous message as it was.
        if (_conn == null || _cotas == null) return;
        if (_fonteCotas == null)
        {
            ResultadoCotas = "O endereço do serviço não está configurado no BRABELIX, então não há de " +
                "onde buscar as cotas. Informe a cota à mão em Investimentos › Aplicações " +
                "(renda fixa e fundos).";
            NotificarCotas(); return;
        }
        // This calculation has no funds and exists only to supply the two event dates of the
        // chosen semester and the one before it.
        var apu = new ApuracaoSemestral(Ano, Semestre, Array.Empty<ComeCotasDoFundo>());
        var ligados = new BRABELIX.Data.Repositories.AplicacaoFinanceiraRepository(_conn)
            .PorClasse("fundo", soAtivas: true)
            .Where(a => !string.IsNullOrWhiteSpace(a.Cnpj)).ToList();
        // A fund counts as linked only when it is active and has a non-blank CNPJ; every other
        // fund gets its quota by hand.
        if (ligados.Count == 0)
        {
            ResultadoCotas = "Nenhum fundo ligado ao catálogo pelo CNPJ: a cota só vem sozinha para " +
                "os fundos escolhidos na lista de Aplicações. Para os demais, lance o rendimento ou " +
                "a cota à mão.";
            NotificarCotas(); return;
        }
        // A null subclass becomes an empty string, so that the key is always built with two
        // non-null parts.
        var chaves = ligados.Select(a => new ChaveDeFundo(a.Cnpj, a.Subclasse ?? "")).ToList();
        // As datas: as do fato do semestre e do anterior e,
        // por fundo, as em que já houve movimento.
        var datas = new SortedSet<string>(StringComparer.Ordinal)
            { apu.DataDoFato, apu.DataDoFatoAnterior };
        // The ordinal sorted set removes duplicate dates, so a movement on an event date is
        // fetched only once, and fetches run in ascending string order.
        foreach (var f in ligados)
            foreach (var d in _cotas.DatasQueMovemCotas(f.Id)) datas.Add(d);
        var vozes = new List<string>();
        // Dates are fetched one after another rather than in parallel; all of them share the one
        // connection.
        foreach (var d in datas)
            vozes.Add((await _cotas.BuscarAsync(_fonteCotas, d, chaves, _agoraIso)).Voz);
        ResultadoCotas = $"Cotas buscadas para {Plural.De(ligados.Count, "fundo", "fundos")} em " +
                         $"{Plural.De(datas.Count, "data", "datas")}.\n" + string.Join("\n", vozes);
        NotificarCotas();
        // The recalculation runs only after every date has been fetched; an exception halfway
        // stops it, and the screen keeps the previous calculation.
        ApurarSemestre(Ano, Semestre);   // com as cotas na mão, o semestre se calcula sozinho
    }

    /// <summary>O confronto do semestre, já escrito para o leitor.</summary>
    public string ConfrontoTxt
    {
        get
        {
            // An empty string hides the panel through TemConfronto, so the whole text is built
            // again on every read.
            if (DoSemestre is { Confrontos.Count: > 0 } s)
                return string.Join("\n", s.Confrontos.Select(c =>
                    $"«{c.Fundo}»: A instituição reteve {c.Retido.ToString("N2", Br)}; " +
                    $"a nossa conta dá {c.Apurado.ToString("N2", Br)}. " +
                    $"Diferença: {c.Diferenca.ToString("N2", Br)}. " +
                    "Corrija se o informe for outro: vale o lançamento «come_cotas» feito em " +
                    "Investimentos › Aplicações (renda fixa e fundos)."));
            return "";
        }
    }
    public bool TemConfronto => ConfrontoTxt.Length > 0;

    public string SemCotaTxt
    {
        get
        {
            if (DoSemestre is { SemCota.Count: > 0 } s)
                return $"{Plural.De(s.SemCota.Count, "fundo", "fundos")} sem cota para apurar — " +
                       $"{string.Join("; ", s.SemCota)}. " +
                       "Busque as cotas (botão acima) ou informe a cota à mão; ou lance o rendimento do " +
                       "semestre em Investimentos › Aplicações (renda fixa e fundos).";
            return "";
        }
    }
    public bool TemSemCota => SemCotaTxt.Length > 0;

    /// <summary>Resultado do motor do evento (cenário à mão).</summary>
    public ResultadoComeCotas? Atual
    {
        get; private set;
    }

    public CenarioComeCotas? Cenario
    {
        get; private set;
    }

    /// <summary>O semestre apurado a partir da base (várias aplicações em fundo).</summary>
    public ApuracaoSemestral? DoSemestre
    {
        get; private set;
    }

    public bool TemPonte => _ponte != null;

    private int _ano, _semestre;                 // o semestre de hoje, nascido no construtor
    public int Ano
    {
        get => _ano; set => SetProperty(ref _ano, value);
    }

    /// <summary>1º semestre = maio; 2º semestre = novembro.</summary>
    public int Semestre
    {
        get => _semestre;
        set
        {
            // SemestreEscolhido depends on _semestre, so it has to be notified here for the
            // ComboBox to follow changes made from code.
            if (SetProperty(ref _semestre, value)) OnPropertyChanged(nameof(SemestreEscolhido));
        }
    }

    /// <summary>O semestre como índice de lista (0 = 1º semestre, 1 = 2º), para o
    /// ComboBox, que seleciona por SelectedIndex; -1 quando não é nenhum dos dois.</summary>
    public int SemestreEscolhido { get => _semestre is 1 or 2 ? _semestre - 1 : -1; set { if ((uint)value <= 1) Semestre = value + 1; } }

    public static IReadOnlyList<string> RotulosDeSemestre { get; } =
        new[] { "1º semestre (maio)", "2º semestre (novembro)" };

    /// <summary>Apura o semestre escolhido a partir da base. Nada grava aqui.</summary>
    public RelayCommand ApurarSemestreCommand => _cmdApurarSemestreCommand ??= new RelayCommand(
        () => ApurarSemestre(Ano, Semestre));

    public void ApurarSemestre(int ano, int semestre)
    {
        if (_ponte == null) return;
        DoSemestre = _ponte.ApurarSemestre(ano, semestre);
        // Clearing the manual scenario keeps the two results from showing at the same time; Apurar
        // does the opposite and clears DoSemestre.
        Atual = null; Cenario = null;                 // um resultado por vez
        // Every property that depends on DoSemestre has to be in this list; a derived property
        // left out would keep showing the previous semester.
        foreach (var p in new[] { nameof(DoSemestre), nameof(SemFundos), nameof(TemFundos), nameof(Fundos), nameof(FundosDeAcoesTxt),
                                  nameof(ImpostoTotalFmt), nameof(MensagemVazio), nameof(OrigemTxt), nameof(AvisoDoSemestre),
                                  nameof(ConfrontoTxt), nameof(TemConfronto), nameof(SemCotaTxt), nameof(TemSemCota) }) OnPropertyChanged(p);
        Notificar();
    }

    public bool SemFundos => DoSemestre == null || DoSemestre.SemFundos;

    public RelayCommand GravarSemestreCommand => _cmdGravarSemestreCommand ??= new RelayCommand(() =>
    {
        try
        {
            // This call comes before the check that a calculation exists, so any exception it
            // throws takes precedence and is shown through ex.Message.
            ExigirEscrita();
            if (_ponte == null || DoSemestre is null)
            {
                ResultadoGravar = "Apure o semestre antes de gravar.";
                NotificarGravar();
                return;
            }
            var res = _ponte.RegistrarSemestreDetalhado(DoSemestre);
            // Zero means nothing new was recorded, either because it was already recorded or
            // because there was no fund, and TemFundos tells these two cases apart.
            int n = res.Gravados;
            // Duas gravações do mesmo semestre não se superpõem: o que já estava
            // gravado com outro valor fica como está e é apontado, e quem decide
            // é o usuário.
            var divergencia = res.TemDivergencia
                ? "Atenção: o come-cotas deste semestre já está gravado com valor diferente do apurado agora.\n" +
                  string.Join("\n", res.Divergentes.Select(d =>
                      $"   · {d.Fundo} ({DataDoDominio.ParaTela(d.DataFato)}): gravado " +
                      (d.ValorGravado is { } gravado ? gravado.ToString("N2", Br) : "(valor ilegível na base)") +
                      " · apurado agora " + d.ValorApurado.ToString("N2", Br) +
                      (d.Diferenca is { } dif ? " · diferença " + dif.ToString("N2", Br) : ""))) +
                  "\nNada foi alterado no que já estava gravado. Isso acontece quando um lançamento entra com data " +
                  "dentro de um semestre já apurado. O crédito gravado é o que o resgate vai abater " +
                  "(Lei 14.754, art. 17 §2º II) — decida você o que fazer com a diferença."
                : "";
            var feito = n == 0 ? (TemFundos
                    ? "Nada novo a gravar: o come-cotas deste semestre já estava registrado (gravar duas vezes não duplica)."
                    : "Nada a gravar: nenhum fundo com come-cotas neste semestre.")
                : Plural.De(n, "lançamento de come-cotas gravado", "lançamentos de come-cotas gravados")
                  + " — é o crédito que o resgate vai abater (Lei 14.754, art. 17 §2º II).";
            // The divergence warning comes before the count, separated by a blank line, so that it
            // is read first.
            ResultadoGravar = divergencia.Length > 0 ? divergencia + "\n\n" + feito : feito;
        }
        catch (Exception ex) { ResultadoGravar = ex.Message; }
        // Notification happens after the try, so both success and error refresh the view; the
        // early return has already notified.
        NotificarGravar();
    });

    public string ResultadoGravar
    {
        get => _resultadoGravar; private set => SetProperty(ref _resultadoGravar, value);
    }
    public bool TemResultadoGravar => ResultadoGravar.Length > 0;
    private void NotificarGravar() { OnPropertyChanged(nameof(ResultadoGravar)); OnPropertyChanged(nameof(TemResultadoGravar)); }

    // ----- Semestre (apuração em lote) -------------------------------------

    /// <summary>As linhas do resultado de fundos, uma por fundo.</summary>
    public IReadOnlyList<ComeCotasFundoLinhaVM> Fundos => DoSemestre is { } s
        ? s.Fundos.Select(f => new ComeCotasFundoLinhaVM(f)).ToList()
        : Array.Empty<ComeCotasFundoLinhaVM>();

    public bool TemFundos => !SemFundos;

    /// <summary>
    /// Semester 1 runs from 1 December of the previous year to 31 May, and semester 2 runs from 1
    /// June to 30 November; for example, 1st/2025 covers 01/12/2024 to 31/05/2025.
    /// </summary>
    public string AvisoDoSemestre => DoSemestre is { } s
        ? FundosDeAcoesTxt + SemPrazoTxt +
          $"Apuração exibida sobre o período de {(s.Semestre == 1 ? $"01/12/{s.Ano - 1}" : $"01/06/{s.Ano}")} a " +
          $"{(s.Semestre == 1 ? "31/05" : "30/11")}/{s.Ano} — pelos rendimentos lançados ou, na falta deles, pela cota " +
          "da CVM do último dia útil (a data usada está em cada linha). «Gravar o semestre» registra o come-cotas de cada fundo — é o crédito que o resgate abate. " +
          "O come-cotas é retido pelo próprio fundo: não há DARF a pagar."
        : "";

    public string ImpostoTotalFmt => DoSemestre != null ? DoSemestre.ImpostoTotal.ToString("N2", Br) : "—";

    public string OrigemTxt => DoSemestre != null
        ? $"{Plural.De(DoSemestre.Fundos.Count, "fundo", "fundos")} · {DoSemestre.Semestre}º semestre de {DoSemestre.Ano}"
        : (Cenario != null ? "cenário informado à mão" : "");

    public string SemPrazoTxt =>
        DoSemestre is { SemPrazoComRendimento.Count: > 0 } s
            ? Plural.De(s.SemPrazoComRendimento.Count, "fundo", "fundos") +
              " com rendimento no semestre e SEM prazo fiscal — " +
              string.Join(", ", s.SemPrazoComRendimento.Select(n => "«" + n + "»")) +
              ": para o come-cotas apurar, informe curto ou longo prazo em " +
              "Investimentos › Aplicações (renda fixa e fundos); se for fundo de ações, escolha «fundo de ações». "
            : "";

    /// <summary>Fundos de ações informados à mão: sem come-cotas, e o IR é de 15% no
    /// resgate (Lei 14.754/2023, art. 24). Vazio quando nenhum é de ações.</summary>
    public string FundosDeAcoesTxt =>
        DoSemestre is { FundosDeAcoes.Count: > 0 } s
            ? string.Join(", ", s.FundosDeAcoes.Select(n => "«" + n + "»")) +
              (s.FundosDeAcoes.Count == 1 ? " é fundo de ações" : " são fundos de ações") +
              " (informado por você em Aplicações): sem come-cotas, e o IR é de 15% no resgate (Lei 14.754/2023, art. 24). "
            : "";

    public string MensagemVazio => DoSemestre is { } s
        ? FundosDeAcoesTxt + SemPrazoTxt + (s.SemPrazoComRendimento.Count > 0 || s.FundosDeAcoes.Count > 0
            ? $"Nenhum outro fundo com rendimento no {s.Semestre}º semestre de {s.Ano}."
            : $"Nenhum fundo com rendimento no {s.Semestre}º semestre de {s.Ano}. " +
              "O come-cotas é dos fundos: CDB, LCI, LCA e Tesouro não o têm.")
        : "Escolha o semestre e apure.";

    // ----- Cenário à mão (motor do evento) ---------------------------------

    /// <summary>Rode o motor do evento com um cenário montado à mão.</summary>
    public void Apurar(CenarioComeCotas cenario)
    {
        Cenario = cenario;
        Atual = _motor.Apurar(cenario);
        DoSemestre = null;                      // um resultado por vez
        foreach (var p in new[] { nameof(DoSemestre), nameof(SemFundos), nameof(TemFundos), nameof(Fundos), nameof(FundosDeAcoesTxt),
                                  nameof(ImpostoTotalFmt), nameof(MensagemVazio), nameof(AvisoDoSemestre),
                                  nameof(ConfrontoTxt), nameof(TemConfronto), nameof(SemCotaTxt), nameof(TemSemCota) }) OnPropertyChanged(p);
        Notificar();
    }

    public string EventoTxt => Cenario != null ? Cenario.Evento.ToString().Replace("_", " ") : "";
    public string ComeCotasPagoFmt => Atual != null ? Atual.ComeCotasPago.ToString("N2", Br) : "—";
    public string BaseResgateFmt => Atual != null ? Atual.BaseResgate.ToString("N2", Br) : "—";
    public string CreditoFmt => Atual != null ? Atual.Credito.ToString("N2", Br) : "—";
    public string ImpostoFmt => Atual != null ? Atual.Imposto.ToString("N2", Br) : "—";
    /// <summary>Um cenário depois de uma apuração — antes disso, silêncio.</summary>
    public bool TemCenario => Atual != null;

    private void Notificar()
    {
        // OrigemTxt depends on both results, so it is notified in both flows.
        foreach (var p in new[] { nameof(EventoTxt), nameof(ComeCotasPagoFmt), nameof(BaseResgateFmt), nameof(CreditoFmt), nameof(ImpostoFmt), nameof(TemCenario),
                                  nameof(OrigemTxt)}) OnPropertyChanged(p);
    }
}

// ----- Exterior: custo pela PTAX de venda de cada aporte --------------

/// <summary>Linha da tabela de custos: de que ativo a posição em moeda estrangeira
/// veio e o que ela custou em reais pelo método legal.</summary>
public sealed record CustoExteriorLinhaVM(BRABELIX.Data.Domain.AplicacaoExterior A, PosicaoExteriorPorCusto P)
{
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    public string Texto
    {
        get
        {
            var nome = string.IsNullOrWhiteSpace(A.Ticker) ? A.Nome : A.Nome + " · " + A.Ticker;
            var t = nome + ": " + P.Quantidade.ToString("0.####", Br) + " unidades · custo pela PTAX de venda de cada aporte" +
                    (P.Quantidade > 0 ? " · " + P.CustoMedioBrl.ToString("N4", Br) + "/un." : "");
            if (P.Alienacoes.Count > 0)
            {
                var g = P.GanhoRealizadoBrl;
                // A negative gain is shown as a loss with its absolute value, so the sign is
                // carried by the word and not by the number.
                t += $" · {Plural.De(P.Alienacoes.Count, "alienação", "alienações")}: {(g >= 0 ? "ganho realizado" : "perda realizada")} de {Math.Abs(g).ToString("N2", Br)}";
            }
            return t;
        }
    }
    public string CustoBrlFmt => P.CustoBrl.ToString("N2", Br);
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BRABELIX.App.Services;

/// <summary>
/// Atualiza tudo o que o app traz de fora, numa passada só, etapa por etapa, numa janela só.
/// O usuário pode ligar ou desligar cada etapa; as etapas rodam na ordem da lista.
/// </summary>
public sealed class AtualizacaoGeral : ObservableObject
{
    public const string OQueFazNoRodape = "Atualizando tudo";

    private readonly IReadOnlyList<EtapaDaAtualizacao> _etapas;
    private readonly GuardaDeEscrita? _guarda;
    private readonly TrabalhoEmCurso? _espera;
    private CancellationTokenSource? _cts;
    private readonly Action<IReadOnlyList<string>>? _aoMudarAEscolha;

    public AtualizacaoGeral(
        IReadOnlyList<EtapaDaAtualizacao> etapas,
        GuardaDeEscrita? guarda = null,
        TrabalhoEmCurso? espera = null,
        IEnumerable<string>? desligadas = null,
        Action<IReadOnlyList<string>>? aoMudarAEscolha = null)
    {
        _etapas = etapas;
        _guarda = guarda;
        _espera = espera;
        _aoMudarAEscolha = aoMudarAEscolha;
        // Uma linha por etapa, ligada por padrão, na ordem em que rodam.
        var fora = new HashSet<string>(desligadas ?? Array.Empty<string>(), StringComparer.Ordinal);
        // Names are compared ordinally, so a saved switched-off name must match the step name
        // exactly, including case; unknown names are ignored.
        Etapas = new ObservableCollection<LinhaDaEtapaVM>(etapas.Select(e => new LinhaDaEtapaVM(e.Nome) { Ligada = !fora.Contains(e.Nome) }));
        // Cada marcar ou desmarcar conta os ligados de novo — e avisa quem guarda a escolha.
        foreach (var l in Etapas)
        {
            l.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(LinhaDaEtapaVM.Ligada)) return;
                // Only changes to Ligada are handled; the callback receives the full list of
                // switched-off names each time, not just the one that changed.
                _aoMudarAEscolha?.Invoke(Etapas.Where(x => !x.Ligada).Select(x => x.Nome).ToList());
                Notificar();
            };
        }
    }

    private string? _nomeEmCurso;
    public string Resumo { get; private set; } = "";
    private string _detalhe = "";

    /// <summary>Quantas etapas estão ligadas agora — é o que de fato vai rodar.</summary>
    public int Total => Etapas.Count(l => l.Ligada);

    /// <summary>Quantas o usuário desligou em «Ver as etapas».</summary>
    public int Desligadas => Etapas.Count(l => !l.Ligada);

    private RelayCommand? _cmdMarcarTodas;
    public RelayCommand MarcarTodasCommand => _cmdMarcarTodas ??=
        new(() => { foreach (var l in Etapas) l.Ligada = true; });
    private RelayCommand? _cmdDesmarcarTodas;
    public RelayCommand DesmarcarTodasCommand => _cmdDesmarcarTodas ??=
        new(() => { foreach (var l in Etapas) l.Ligada = false; });
    public ObservableCollection<LinhaDaEtapaVM> Etapas { get; }
    public int Feitas { get; private set; }
    public int SemResposta { get; private set; }
    public int Concluidas => Feitas + SemResposta;
    /// <summary>
    /// Total counts only the steps switched on, so with 4 on and 1 done this gives 25; the zero
    /// check avoids dividing by zero when every step is off.
    /// </summary>
    public double Progresso => Total == 0 ? 0 : 100.0 * Concluidas / Total;
    public bool EmCurso { get; private set; }

    /// <summary>
    /// Verdadeiro quando a última rodada parou no meio, porque o usuário pediu. Fica falso numa
    /// rodada que terminou sozinha, mesmo sendo parcial.
    /// </summary>
    public bool UltimaInterrompida { get; private set; }

    /// <summary>
    /// Onde a atualização está: a etapa que roda agora — a que ainda não respondeu — é a conta
    /// em curso. Quando não está rodando, é a conta do que já foi buscado, parada.
    /// </summary>
    public EtapaAtual Etapa => EmCurso && _nomeEmCurso != null
        ? new EtapaAtual(Concluidas + 1, Total, _nomeEmCurso)
        : new EtapaAtual(Concluidas, Total, "");

    /// <summary>
    /// While a step runs, Etapa counts it as Concluidas + 1, so with 2 of 5 done the text reads as
    /// step 3 of 5.
    /// </summary>
    public string Andamento => EmCurso && _nomeEmCurso != null
        ? $"Buscando: {Etapa.Nome} ({Etapa.Contagem})…"
        : (string.IsNullOrEmpty(Resumo)
            ? $"Nada buscado ainda nesta sessão — {Total} etapas, uma depois da outra."
            : Resumo);
    public bool TemResumo => Resumo.Length > 0;

    private bool _resumoDispensado;
    public bool MostraResumoDoFim => !EmCurso && TemResumo && !_resumoDispensado;
    private RelayCommand? _cmdDispensarResumo;
    public RelayCommand DispensarResumoCommand => _cmdDispensarResumo ??= new(() =>
    {
        _resumoDispensado = true;
        OnPropertyChanged(nameof(MostraResumoDoFim));
    });

    // «Ver as etapas»: cada etapa com a sua linha.
    private bool _mostrarEtapas;
    public bool MostrarEtapas { get => _mostrarEtapas; set => SetProperty(ref _mostrarEtapas, value); }

    // ---------- Janela própria ----------
    // A pizza mostra Etapa.Contagem; o "Agora: …" mostra Etapa.Nome.
    private bool _janelaPedida;
    public bool MostraJanela => EmCurso && _janelaPedida;
    // Quando marcado, a próxima rodada não abre a janela; volta a falso ao começar a rodada.
    public bool SemJanelaNaProxima { get; set; }
    public string ContagemNaPizza => Etapa.Contagem;
    // O subtítulo é o detalhe do que está em andamento agora, contado pela etapa via Relato.
    // Não havendo detalhe, a janela mostra só o título.
    public string EtapaNaJanela => EmCurso && _nomeEmCurso != null
        ? "Agora: " + Etapa.Nome
        : "Começando…";
    public string DetalheNaJanela => EmCurso ? _detalhe : "";
    public bool TemDetalheNaJanela => DetalheNaJanela.Length > 0;
    private RelayCommand? _cmdSeguirUsando;
    public RelayCommand SeguirUsandoCommand => _cmdSeguirUsando ??= new(() =>
    {
        _janelaPedida = false;
        OnPropertyChanged(nameof(MostraJanela));
    });
    private RelayCommand? _cmdVerAJanela;
    public RelayCommand VerAJanelaCommand => _cmdVerAJanela ??= new(() =>
    {
        _janelaPedida = true;
        OnPropertyChanged(nameof(MostraJanela));
    });
    private AsyncRelayCommand? _cmdAtualizarVendo;
    public AsyncRelayCommand AtualizarVendoCommand => _cmdAtualizarVendo ??= new(() => ExecutarAsync(MostrarEtapas));

    /// <summary>
    /// Decide a frase do OK no resumo da rodada. Quando nada foi atualizado porque nenhuma etapa
    /// respondeu (rede caída, fonte fora do ar), diz isso; senão, a frase vem de Resumo.
    /// </summary>
    public string VozDoFim => Feitas == 0 && SemResposta > 0
        ? "Nada foi atualizado: nenhuma etapa teve resposta. Confira a conexão com a internet e tente de novo; o que está na base continua valendo."
        : Resumo;

    /// <summary>
    /// A janela que é dona de um AtualizacaoGeral escuta aqui para fechar de si mesma.
    /// </summary>
    public event Action? Terminou;

    private AsyncRelayCommand? _cmdAtualizar;
    public AsyncRelayCommand AtualizarCommand => _cmdAtualizar ??= new(() => ExecutarAsync());

    private RelayCommand? _cmdCancelar;
    public RelayCommand CancelarCommand => _cmdCancelar ??= new(Cancelar);

    /// <summary>
    /// Safe to call when idle: with no token source and EmCurso false, only _espera is told to
    /// cancel and no detail is shown.
    /// </summary>
    public void Cancelar()
    {
        _cts?.Cancel();
        _espera?.Cancelar();
        if (EmCurso)
        {
            _parando = true;
            _detalhe = "Parando: a etapa em curso termina o que está gravando e as outras ficam para depois.";
            OnPropertyChanged(nameof(DetalheNaJanela));
            OnPropertyChanged(nameof(TemDetalheNaJanela));
        }
    }

    public Task ExecutarAsync() => ExecutarAsync(comJanela: false);

    public async Task ExecutarAsync(bool comJanela)
    {
        // A second call while a run is active is ignored instead of queued.
        if (EmCurso) return;
        foreach (var l in Etapas) { l.Estado = "aguardando"; l.Voz = ""; }
        _resumoDispensado = false;
        Feitas = 0; SemResposta = 0; Resumo = ""; _nomeEmCurso = null; _parando = false;
        // The one-time opt-out is used up here, so it affects only the run that starts now.
        _janelaPedida = comJanela && !SemJanelaNaProxima; SemJanelaNaProxima = false;

        // A write guard that refuses ends the run before any step starts; Feitas and SemResposta
        // stay 0 and the reason comes from the guard or a default phrase.
        if (_guarda is { PodeEscrever: false })
        {
            Resumo = "Nada foi atualizado: " + (_guarda.Motivo ?? "a licença não permite gravar agora.");
            Notificar();
            Terminou?.Invoke();
            return;
        }
        // Tells apart "no steps at all" from "all switched off", so the user knows whether ticking
        // a step would help.
        if (Total == 0)
        {
            Resumo = _etapas.Count == 0
                ? "Não há o que atualizar nesta sessão."
                : "Todas as etapas estão desligadas — marque ao menos uma em «Ver as etapas».";
            Notificar();
            Terminou?.Invoke();
            return;
        }

        EmCurso = true;
        // A espera vira item vivo do painel; o cancelamento dela também para a rodada.
        using var andamento = _espera?.Iniciar(OQueFazNoRodape, Total);
        // Linking to the panel item's token means cancelling from the footer panel also stops this
        // run; without a panel there is a private source that only Cancelar can fire.
        _cts = andamento is null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(andamento.Token);
        var ct = _cts.Token;
        var interrompida = false;
        try
        {
            // Walks every step by index so _etapas[i] and Etapas[i] stay paired; switched-off rows
            // are skipped, not removed, so the two lists must keep the same length and order.
            for (var i = 0; i < _etapas.Count; i++)
            {
                // Cancellation is checked before each step, so a cancel that arrives between steps
                // ends the run as interrupted without starting the next one.
                if (ct.IsCancellationRequested) { interrompida = true; break; }
                var etapa = _etapas[i];
                var linha = Etapas[i];
                if (!linha.Ligada) continue; // desligada em «Ver as etapas»: não roda nesta passada
                _nomeEmCurso = etapa.Nome;
                _detalhe = "";
                linha.Estado = "em curso";
                Notificar();
                // O que a etapa mandar contar passo a passo entra na janela na hora.
                var relato = etapa.Relato;
                if (relato != null) relato.Mudou += AoMudarORelato;
                ResultadoDaEtapa r;
                // Only a cancellation raised after our own token fired counts as an interruption;
                // any other exception, including a timeout-style cancellation, is recorded as "sem
                // resposta" and the loop goes on.
                try { r = await etapa.Executar(ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    linha.Estado = "não feita";
                    linha.Voz = "interrompida";
                    interrompida = true;
                    break;
                }
                catch (Exception ex)
                {
                    // independente: uma etapa que caiu não derruba as outras — avisa e segue.
                    r = ResultadoDaEtapa.SemResposta(
                        $"não terminou ({ex.GetType().Name}); o que está na base continua valendo");
                }
                // The report is read again instead of reusing relato, and the handler is removed
                // on every path except cancellation, so a finished step can no longer write into
                // the window's detail line.
                var relato2 = etapa.Relato;
                if (relato2 != null) relato2.Mudou -= AoMudarORelato;
                _detalhe = "";
                if (r.Respondeu) { Feitas++; linha.Estado = "feita"; }
                else { SemResposta++; linha.Estado = "sem resposta"; }
                linha.Voz = r.Voz;
                andamento?.Passo(Concluidas, etapa.Nome);
                Notificar();
            }
            // uma rodada parada não deixa a linha da etapa que ficou para trás em «aguardando»
            foreach (var l in Etapas.Where(l => l.Ligada && l.Estado is "aguardando" or "em curso"))
                l.Estado = "não feita";
            var csr = SemResposta > 0 ? "; sem resposta: " + string.Join(", ", Etapas.Where(l => l.Estado == "sem resposta").Select(l => l.Nome)) : "";
            // Example: 5 steps on, 3 done, 1 without answer, then cancelled, gives "3 de 5 feitas;
            // sem resposta: X; as outras não foram buscadas."
            Resumo = interrompida
                ? $"Atualização interrompida: {Feitas} de {Plural.De(Total, "feita", "feitas")}{csr}; as outras não foram buscadas."
                : SemResposta == 0
                    ? $"Tudo atualizado: {Feitas} de {Total} etapas feitas."
                    : Feitas == 0
                        ? $"Nada foi atualizado: 0 de {Total} feitas, nenhuma etapa respondeu. Confira a internet; o que está na base continua valendo."
                        : $"{Feitas} de {Total} feitas{csr} — o que está na base continua valendo.";
            if (Desligadas > 0)
                Resumo += $" ({Plural.De(Desligadas, "etapa desligada", "etapas desligadas")} em «Ver as etapas».)";
        }
        finally
        {
            // Runs even when a step or the summary throws, so EmCurso goes back to false and a
            // later ExecutarAsync is not silently ignored by the guard at the start.
            UltimaInterrompida = interrompida;
            EmCurso = false;
            _nomeEmCurso = null;
            _cts.Dispose();
            _cts = null;
            Notificar();
            // Exceptions from listeners are swallowed so a failing window close cannot escape from
            // a finally block that has already reset the state.
            try { Terminou?.Invoke(); } catch { }
        }
    }

    private void Notificar()
    {
        foreach (var p in new[] { nameof(Etapa), nameof(Total), nameof(Desligadas), nameof(Feitas), nameof(SemResposta), nameof(Concluidas), nameof(Progresso), nameof(EmCurso), nameof(Andamento), nameof(Resumo), nameof(TemResumo), nameof(MostraJanela), nameof(ContagemNaPizza), nameof(EtapaNaJanela), nameof(DetalheNaJanela), nameof(TemDetalheNaJanela), nameof(MostraResumoDoFim) })
            OnPropertyChanged(p);
    }

    private bool _parando;
    private void AoMudarORelato(string frase)
    {
        // While stopping, the "Parando" message set by Cancelar is kept, so a step still writing
        // cannot overwrite it with its own progress.
        if (_parando) return;
        _detalhe = frase ?? "";
        OnPropertyChanged(nameof(DetalheNaJanela));
        OnPropertyChanged(nameof(TemDetalheNaJanela));
    }
}

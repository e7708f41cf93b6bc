/*
 * SerieFiscalVM wraps a SerieFiscal for display, rewording its name and writing its validity
 * period in screen form. TabelasFiscaisViewModel builds the series list once, at construction,
 * from ParametrosFiscaisService. Its command fetches a snapshot from the optional
 * IParametrosFonte, applies it through the service, and reports the outcome in Resultado. An
 * accepted snapshot also rebuilds the list of divergences between the values this version computes
 * with and those the server publishes. Notificar raises the text properties after each outcome.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>Série fiscal com nome AO USUÁRIO e a vigência já formatada para a
/// tela (DataDoDominio.ParaTela).</summary>
public sealed record SerieFiscalVM(SerieFiscal S)
{
    /// <summary>
    /// Ordinal substring replacements applied in sequence, so a later one sees the text already
    /// changed by an earlier one.
    /// </summary>
    public string Nome => S.Nome
        .Replace("ações swing", "ações, operação comum")
        .Replace("swing trade", "operação comum")
        .Replace("day-trade", "day trade");

    public string Valor => S.Valor;
    /// <summary>
    /// A null end date means an open period, shown as «desde …»; otherwise «… a …».
    /// </summary>
    public string Vigencia => S.VigenciaAte is null
        ? "desde " + DataDoDominio.ParaTela(S.VigenciaDe)
        : DataDoDominio.ParaTela(S.VigenciaDe) + " a " + DataDoDominio.ParaTela(S.VigenciaAte);
    public string Fonte => S.Fonte;
    public string AtualizadoEm => S.AtualizadoEm;

    /// <summary>Uma linha por série para tecnologia assistiva.</summary>
    public string NomeAcessivel =>
        $"{Nome}: {Valor} · {Vigencia} · {Fonte}";
}

public sealed class TabelasFiscaisViewModel : ViewModelBase
{
    private readonly ParametrosFiscaisService _params;
    private readonly IParametrosFonte? _fonte;
    private readonly Func<string> _agora;
    private AsyncRelayCommand? _cmdAtualizarDaNuvemCommand;
    public ObservableCollection<string> Divergencias { get; } = new();
    public ObservableCollection<SerieFiscalVM> Series { get; } = new();

    public TabelasFiscaisViewModel(ParametrosFiscaisService parametros,
        IParametrosFonte? fonte = null, Func<string>? agora = null)
    {
        _params = parametros;
        _fonte = fonte;
        // The timestamp source can be injected. By default it is the local clock formatted as
        // year-month-day hours:minutes.
        _agora = agora ?? (() => DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        // Filled only here; applying a snapshot does not rebuild this list.
        foreach (var s in _params.Series) { Series.Add(new SerieFiscalVM(s)); }
    }

    /// <summary>Só há atualização do servidor com uma fonte configurada.</summary>
    public bool PodeAtualizar => _fonte is not null;

    public string? Resultado { get; private set; }
    public bool TemDivergencias => Divergencias.Count > 0;
    public string VersaoDoServidor => _params.VersaoDoServidor;

    public AsyncRelayCommand AtualizarDaNuvemCommand => _cmdAtualizarDaNuvemCommand
        ??= new AsyncRelayCommand(async () =>
    {
        // With no source configured, nothing is fetched and only the message changes.
        if (_fonte is null)
        {
            Resultado = "Sem fonte de nuvem nesta sessão.";
            Notificar();
            return;
        }
        try
        {
            var env = await _fonte.ObterAsync();
            var carimbo = _agora();
            var aceito = AplicarSnapshot(env, carimbo);
            // A rejected snapshot returns before Divergencias is touched, so the previous list
            // stays on screen.
            if (!aceito)
            {
                Resultado = "As tabelas do servidor NÃO foram aplicadas: a assinatura não confere com a chave do BRABELIX — " +
                        "as tabelas de fábrica seguem vigentes.";
                Notificar();
                return;
            }
            // Rebuilt from scratch on each accepted snapshot, one sentence per tuple the service
            // reports.
            Divergencias.Clear();
            foreach (var (serie, embarcado, doServidor) in _params.Divergencias)
            {
                Divergencias.Add(serie + ": esta versão calcula com " +
                    embarcado + "; o servidor publica " +
                    doServidor + " — atualize o BRABELIX para calcular com o valor novo.");
            }
            // With divergences, the count is given. Without them, the count of server series and
            // the server version are given, with «?» when the version is null.
            Resultado = Divergencias.Count > 0
                ? "Tabelas assinadas do servidor aplicadas em " + carimbo + ": " +
                    Plural.De(Divergencias.Count, "divergência", "divergências") +
                    " entre o que o servidor publica e o que esta versão calcula — os cálculos desta versão NÃO mudaram."
                : "Tabelas assinadas do servidor aplicadas em " + carimbo + " (" + Plural.De(_params.SeriesDoServidor.Count, "série", "séries") +
                    ", versão " + (_params.VersaoDoServidor ?? "?") + "): nenhuma divergência com as tabelas desta versão.";
            Notificar();
        }
        catch (Exception ex)
        {
            // Any failure in fetching or applying is turned into a message instead of leaving the
            // command faulted.
            Resultado = "Não deu para buscar as tabelas do servidor: " + ex.Message +
                " As tabelas de fábrica seguem vigentes.";
            Notificar();
        }
    });

    private void Notificar()
    {
        foreach (var nome in new[] { nameof(Resultado), nameof(OrigemCarimbo),
            nameof(TemDivergencias), nameof(VersaoDoServidor) })
        {
            OnPropertyChanged(nome);
        }
    }

    public string Versao => _params.Versao;

    /// <summary>A FONTE atual do que aparece: de fábrica ou atualizado do
    /// servidor, com o carimbo da busca.</summary>
    public string OrigemCarimbo
    {
        get
        {
            var carimbo = _params.AtualizadoDoServidorEm;
            // Without a server timestamp, the factory version is shown with «-builtin» removed.
            return carimbo is null
                ? "de fábrica (versão " + _params.Versao
                    .Replace("-builtin", "") + ") — vigente por Lei"
                : "atualizado do servidor em " + carimbo;
        }
    }

    /// <summary>Aplica o snapshot do servidor; devolve se foi aceito.</summary>
    public bool AplicarSnapshot(EnvelopeParametros env, string carimboServidor)
    {
        var ok = _params.AplicarSnapshot(env, carimboServidor);
        // Raised here, not in Notificar, because this public method can be called outside the
        // command.
        OnPropertyChanged(nameof(OrigemCarimbo));
        return ok;
    }
}

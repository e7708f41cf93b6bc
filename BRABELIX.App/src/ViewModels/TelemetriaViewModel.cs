using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// «Privacidade e telemetria» (tela.privacidade): the usage statistics are off until the person
/// says yes; turning them on sends this month's usage (the screens used, never values) with this
/// installation's random code and the version, and the screen shows, before anything goes, an
/// example in the exact format of the sending.
/// </summary>
public sealed class TelemetriaViewModel : ViewModelBase
{
    /// <summary>Where the privacy policy is read.</summary>
    public const string EnderecoDaPolitica = "https://produto-financas.example/politica-privacidade.html";

    private readonly NuvemConfigService? _nuvem;
    private readonly HttpTelemetriaEnvio _envio;
    private readonly string _versao;
    private string? _falha;
    private string? _avisoPolitica;

    public TelemetriaViewModel(NuvemConfigService? nuvem, HttpTelemetriaEnvio envio, string versao)
    {
        _nuvem = nuvem;
        _envio = envio;
        _versao = versao;
    }

    /// <summary>This month's usage; without it, turning on sends nothing now (the next sending carries the month).</summary>
    public UsoDeFuncoes? Uso { get; init; }

    /// <summary>Opens an address in the browser (the view hands it over; the tests hand a fake).</summary>
    public Action<string>? AbrirNavegador { get; set; }

    /// <summary>The person said yes to the statistics.</summary>
    public bool TelemetriaLigada => _nuvem?.Atual.TelemetriaLigada ?? false;

    /// <summary>Why the last sending did not reach the cloud; null when it did, or when nothing was sent.</summary>
    public string? FalhaTelemetria { get => _falha; private set => SetProperty(ref _falha, value); }

    public string? AvisoPolitica { get => _avisoPolitica; private set => SetProperty(ref _avisoPolitica, value); }

    /// <summary>Turns the statistics on or off; on, this month's usage goes at once.</summary>
    public RelayCommand AlternarTelemetriaCommand => _cmdAlternar ??= new RelayCommand(() =>
    {
        if (_nuvem is null)
        {
            FalhaTelemetria = "As configurações da nuvem deste equipamento não estão disponíveis: nada mudou.";
            OnPropertyChanged(nameof(TelemetriaLigada));
            return;
        }
        var ligar = !TelemetriaLigada;
        _nuvem.DefinirTelemetria(ligar);
        FalhaTelemetria = null;
        if (ligar && Uso is { } uso
            && !_envio.Enviar(_nuvem.Atual.InstallId, _versao, uso.PayloadProposto()))
            FalhaTelemetria = "O envio deste mês não chegou à nuvem (sem conexão?). A telemetria fica ligada e o próximo envio leva o mês.";
        OnPropertyChanged(nameof(TelemetriaLigada));
        OnPropertyChanged(nameof(PacoteExemplo));
    });
    private RelayCommand? _cmdAlternar;

    public RelayCommand AbrirPoliticaCommand => _cmdPolitica ??= new RelayCommand(() =>
    {
        var falha = LinkExterno.Visitar(EnderecoDaPolitica, AbrirNavegador);
        AvisoPolitica = falha.Length == 0 ? "" : falha + " O endereço é " + EnderecoDaPolitica + ".";
    });
    private RelayCommand? _cmdPolitica;

    /// <summary>
    /// What one sending carries, in its exact format: the installation's random code, the version
    /// and the month's usage (this month's, when known; else an example month).
    /// </summary>
    public string PacoteExemplo
    {
        get
        {
            var uso = Uso?.PayloadProposto()
                ?? "{\"periodo\":\"" + DateTime.UtcNow.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture)
                   + "\",\"funcoes\":{\"tela.extrato\":true,\"tela.import-ofx\":true}}";
            var id = _nuvem?.Atual.InstallId ?? "(código desta instalação)";
            return "{\n  \"install_id\": \"" + id + "\",\n  \"versao\": \"" + _versao + "\",\n  \"uso\": " + uso + "\n}";
        }
    }
}

using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// «Atualizações» (tela.atualizacao, and the «Versão do BRABELIX» step of the general update): asks
/// the cloud which version is current and which is the oldest still supported, and — where the
/// program was installed by its installer — finds the new version there and installs it, only after
/// its signature passes the check.
/// </summary>
public sealed class UpdateViewModel : ViewModelBase
{
    private readonly HttpVersaoFonte _fonte;
    private readonly string _versaoLocal;
    private string? _versaoNoInstalador;
    private string _situacao = "verificando…";
    private string _mensagemFmt = "";
    private string? _instalacao;
    private bool _instalando;

    public UpdateViewModel(HttpVersaoFonte fonte, NuvemConfigService? nuvem, string versaoLocal)
    {
        _fonte = fonte;
        // The version question tells the cloud nothing about this device: the settings are not read.
        _ = nuvem;
        _versaoLocal = string.IsNullOrWhiteSpace(versaoLocal) ? "0.0.0" : versaoLocal.Trim();
    }

    /// <summary>The installer's update source; without it (or not installed) the update is done from the site.</summary>
    public IFonteDaAtualizacao? Instalador { get; init; }

    /// <summary>
    /// The offered version is newer than the installed one: their numbers compared part by part
    /// («1.10.0» is newer than «1.9.3»; a missing part counts as 0; a suffix after «-» or «+» is
    /// not compared). Equal versions are not newer.
    /// </summary>
    public static bool EhMaisNova(string oferecida, string instalada)
    {
        static int[] Partes(string v)
        {
            var nucleo = (v ?? "").Trim().TrimStart('v', 'V').Split('-', '+')[0];
            return nucleo.Split('.').Select(p => int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0).ToArray();
        }
        var a = Partes(oferecida);
        var b = Partes(instalada);
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    public bool Falhou { get; private set; }
    public bool HaNovidade { get; private set; }
    public string? VersaoNova { get; private set; }
    public bool AbaixoDaMinima { get; private set; }
    public string AvisoMinima { get; private set; } = "";

    public string Situacao { get => _situacao; private set => SetProperty(ref _situacao, value); }

    /// <summary>The result of the last check, for the screen and for the general update's step.</summary>
    public string MensagemFmt { get => _mensagemFmt; private set { if (SetProperty(ref _mensagemFmt, value)) OnPropertyChanged(nameof(Mensagem)); } }
    public string Mensagem => _mensagemFmt;

    public string VersaoInstalada => "Versão instalada: " + (Instalador?.VersaoInstalada ?? _versaoLocal);

    /// <summary>Asks the cloud (synchronously) for the current and the minimum version.</summary>
    public void Verificar()
    {
        try
        {
            var info = _fonte.Obter();
            Falhou = false;
            HaNovidade = EhMaisNova(info.VersaoAtual, _versaoLocal);
            VersaoNova = HaNovidade ? info.VersaoAtual : null;
            AbaixoDaMinima = !string.IsNullOrWhiteSpace(info.MinimaSuportada) && EhMaisNova(info.MinimaSuportada!, _versaoLocal);
            AvisoMinima = AbaixoDaMinima
                ? $"Esta versão ({_versaoLocal}) está abaixo da mínima suportada ({info.MinimaSuportada}): atualize para continuar recebendo correções e as tabelas fiscais novas."
                : "";
            Situacao = HaNovidade ? "há versão nova" : "em dia";
            MensagemFmt = HaNovidade
                ? $"Há uma versão nova do BRABELIX: {info.VersaoAtual} (a instalada é {_versaoLocal})."
                : $"Esta versão ({_versaoLocal}) é a mais nova.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or System.Text.Json.JsonException or IOException)
        {
            Falhou = true;
            HaNovidade = false;
            VersaoNova = null;
            AbaixoDaMinima = false;
            AvisoMinima = "";
            Situacao = "sem resposta";
            MensagemFmt = "Não deu para verificar agora (sem internet ou o serviço não respondeu). Você segue trabalhando; tente de novo mais tarde.";
        }
        foreach (var n in new[] { nameof(Falhou), nameof(HaNovidade), nameof(VersaoNova), nameof(AbaixoDaMinima), nameof(AvisoMinima),
                     nameof(PodeInstalar), nameof(TextoInstalar), nameof(VersaoInstalada) })
            OnPropertyChanged(n);
    }

    /// <summary>Looks for the new version in the installer's source; nothing when the program was not installed by it.</summary>
    public async Task ProcurarNoInstaladorAsync()
    {
        if (Instalador is not { Instalado: true } instalador) return;
        try { _versaoNoInstalador = await instalador.ProcurarAsync(); }
        catch (Exception ex) when (ex is not OperationCanceledException) { _versaoNoInstalador = null; }
        OnPropertyChanged(nameof(PodeInstalar));
        OnPropertyChanged(nameof(TextoInstalar));
    }

    /// <summary>The installer has found a new version and nothing is being installed now.</summary>
    public bool PodeInstalar => !_instalando && _versaoNoInstalador is not null && Instalador is { Instalado: true };

    public string TextoInstalar => "Baixar e instalar a versão " + (_versaoNoInstalador ?? VersaoNova ?? "nova");

    /// <summary>How the installation goes (the download's progress, the refusal of a package that does not pass).</summary>
    public string? Instalacao { get => _instalacao; private set => SetProperty(ref _instalacao, value); }

    public RelayCommand VerificarDeNovoCommand => _cmdVerificar ??= new RelayCommand(() =>
    {
        Situacao = "verificando…";
        Verificar();
        _ = ProcurarNoInstaladorAsync();
    });
    private RelayCommand? _cmdVerificar;

    /// <summary>
    /// Downloads the version found, checks its signature and, when it passes, applies it and
    /// restarts. A package that does not pass is refused and nothing is applied.
    /// </summary>
    public AsyncRelayCommand InstalarCommand => _cmdInstalar ??= new AsyncRelayCommand(async () =>
    {
        if (Instalador is not { Instalado: true } instalador || _versaoNoInstalador is null) return;
        _instalando = true;
        OnPropertyChanged(nameof(PodeInstalar));
        try
        {
            Instalacao = "Baixando a versão " + _versaoNoInstalador + "…";
            await instalador.BaixarAsync(p => Instalacao = $"Baixando a versão {_versaoNoInstalador}: {p}%", CancellationToken.None);
            var conferencia = instalador.ConferirAssinatura();
            if (!conferencia.Aprovada)
            {
                Instalacao = "A versão nova não foi instalada: " + PacoteRecusadoException.TextoParaAPessoa + ". Nada foi alterado.";
                return;
            }
            Instalacao = "Assinatura conferida. O BRABELIX vai reiniciar na versão nova.";
            instalador.AplicarEReiniciar();
        }
        catch (PacoteRecusadoException)
        {
            Instalacao = "A versão nova não foi instalada: " + PacoteRecusadoException.TextoParaAPessoa + ". Nada foi alterado.";
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or TaskCanceledException)
        {
            Instalacao = "Não deu para baixar a versão nova agora: " + ex.Message + " Nada foi alterado.";
        }
        finally
        {
            _instalando = false;
            OnPropertyChanged(nameof(PodeInstalar));
        }
    });
    private AsyncRelayCommand? _cmdInstalar;
}

using System.Security.Cryptography;
using System.Text;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// O Termo de licença em tela: o texto integral, que viaja dentro do programa, a versão e a data
/// dele, o hash que identifica esta redação (o que a licença e a nuvem registram como aceito) e a
/// gravação do texto em arquivo; e o aceite desta redação, guardado neste equipamento e, com uma
/// licença guardada, registrado também no servidor.
/// </summary>
public sealed class TermoViewModel : ViewModelBase
{
    /// <summary>A versão da redação que este programa traz.</summary>
    public const string VersaoAtual = "1.0";

    /// <summary>A data da redação (ISO).</summary>
    public const string DataAtual = "2025-01-01";

    private const string TextoIntegral =
        "TERMO DE LICENÇA DE USO DO BRABELIX\n" +
        "Versão " + VersaoAtual + " — " + DataAtual + "\n\n" +
        "1. O BRABELIX é um programa para organizar as finanças e o imposto de renda de uma família, " +
        "instalado e usado no computador de quem o licencia.\n\n" +
        "2. A licença é pessoal e vale pelo prazo contratado. Os primeiros 30 dias são de teste, com todas " +
        "as funções. Sem licença em vigor, o programa continua abrindo a base, mostrando os dados, " +
        "exportando e fazendo backup, mas não grava novos dados.\n\n" +
        "3. Os dados ficam na base do próprio usuário, no computador dele. O usuário é o responsável por " +
        "guardar a senha da base, se definir uma, e por manter os seus backups: sem a senha não há como " +
        "abrir uma base protegida.\n\n" +
        "4. Os cálculos de imposto seguem as regras descritas em cada tela e dependem dos dados informados. " +
        "Quem declara à Receita Federal é o contribuinte, que deve conferir os números antes de usá-los.\n\n" +
        "5. Os serviços da nuvem (cotações, Open Finance, relato de problemas, assinatura) recebem só o " +
        "necessário para funcionar, como descrito na tela de Privacidade.\n\n" +
        "6. A assinatura pode ser cancelada a qualquer momento; o pedido de devolução vale nos 7 dias " +
        "seguintes à contratação.\n\n" +
        "7. Uma nova versão deste Termo é mostrada ao abrir o programa e vale a partir do aceite.\n";

    private readonly NuvemConfigService? _nuvem;
    private readonly IClienteDeAssinatura? _assinatura;
    private string _resultado = "";
    private ISeletorDeArquivo? _seletor;
    private AsyncRelayCommand? _cmdSalvar;
    private AsyncRelayCommand? _cmdAceitar;

    public TermoViewModel(NuvemConfigService? nuvem = null, IClienteDeAssinatura? assinatura = null)
    {
        _nuvem = nuvem;
        _assinatura = assinatura;
        if (Aceito) _resultado = $"Você já aceitou esta versão ({VersaoAtual}) do Termo.";
    }

    public string Titulo => "Termo de licença";

    /// <summary>A versão desta redação.</summary>
    public string Versao => VersaoAtual;

    /// <summary>A data desta redação (ISO).</summary>
    public string DataDaVersao => DataAtual;

    /// <summary>O texto integral.</summary>
    public string Texto => TextoIntegral;

    /// <summary>O SHA-256 do texto (UTF-8, em hexadecimal minúsculo): a identidade desta redação.</summary>
    public string Hash { get; } = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(TextoIntegral))).ToLowerInvariant();

    /// <summary>O seletor de arquivos, posto pela vista.</summary>
    public ISeletorDeArquivo? Seletor { get => _seletor; set => SetProperty(ref _seletor, value); }

    /// <summary>O que a última gravação disse.</summary>
    public string Resultado { get => _resultado; private set => SetProperty(ref _resultado, value); }

    /// <summary>Esta redação já foi aceita neste equipamento.</summary>
    public bool Aceito => _nuvem is { } n && string.Equals(n.Atual.TermoAceitoHash, Hash, StringComparison.OrdinalIgnoreCase);

    public bool PodeAceitar => _nuvem is not null && !Aceito;

    /// <summary>
    /// Guarda o aceite desta redação (o hash) neste equipamento; com uma licença guardada, manda
    /// também a versão e o hash ao servidor, e diz o que ele respondeu.
    /// </summary>
    public AsyncRelayCommand AceitarCommand => _cmdAceitar ??= new AsyncRelayCommand(async () =>
    {
        if (_nuvem is null) { Resultado = "As configurações deste equipamento não estão disponíveis: o aceite não foi registrado."; return; }
        _nuvem.RegistrarAceiteDoTermo(Hash);
        OnPropertyChanged(nameof(Aceito));
        OnPropertyChanged(nameof(PodeAceitar));
        Resultado = $"Aceite da versão {VersaoAtual} registrado neste equipamento.";
        if (_assinatura is null || _nuvem.Atual.LicencaJwt is not { Length: > 0 } jwt) return;
        var (ok, detalhe) = await _assinatura.AceitarTermoAsync(jwt, VersaoAtual, Hash);
        Resultado += ok
            ? " O servidor de licenças também o registrou."
            : " O servidor de licenças não o registrou" + (string.IsNullOrWhiteSpace(detalhe) ? "." : ": " + detalhe);
    });

    /// <summary>Grava o texto integral, com o hash ao fim, num arquivo escolhido.</summary>
    public AsyncRelayCommand SalvarCommand => _cmdSalvar ??= new AsyncRelayCommand(async () =>
    {
        if (_seletor is null) { Resultado = "Não há como escolher o arquivo nesta janela."; return; }
        try
        {
            var caminho = await _seletor.EscolherOndeSalvarAsync("Gravar o Termo", $"termo-brabelix-{VersaoAtual}.txt",
                "Texto", "txt", null);
            if (caminho is null) return;
            await File.WriteAllTextAsync(caminho, TextoIntegral + "\nSHA-256: " + Hash + "\n", Encoding.UTF8);
            Resultado = $"Termo gravado em «{caminho}».";
        }
        catch (SeletorIndisponivelException e) { Resultado = e.Message; }
        catch (IOException e) { Resultado = "O Termo não foi gravado: " + e.Message; }
        catch (UnauthorizedAccessException e) { Resultado = "O Termo não foi gravado: " + e.Message; }
    });
}

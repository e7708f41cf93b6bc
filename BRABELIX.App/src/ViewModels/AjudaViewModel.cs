using System;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

// A ajuda de campo. Dois pedaços independentes: o que está em foco na tela (quem chama alimenta a chave) e o que a área aberta está mostrando (quem chama anuncia a rota).

// `abrirLink` abre um endereço externo — o «Ver o vídeo» da ajuda; injetado assim a ViewModel segue sem conhecer o sistema operacional
public sealed class AjudaViewModel : ViewModelBase
{
    private bool _aberto;
    private string? _rota;
    private string? _chave;
    private RelayCommand? _cmdVideo;

    /// <summary>
    /// The parameterless form leaves _abrirLink null, so opening the video goes through
    /// LinkExterno.Visitar with no injected opener.
    /// </summary>
    public AjudaViewModel() : this(null)
    {
    }

    public AjudaViewModel(Action<string>? abrirLink)
    {
        _abrirLink = abrirLink;
        AlternarCommand = new(() => Aberto = !Aberto);
        SaibaMaisCommand = new(() =>
        {
            // The flag is set directly rather than through a property, so both properties that
            // depend on it are notified here by hand.
            _saibaMaisAberto = !_saibaMaisAberto;
            foreach (var p in new[] { nameof(SaibaMaisAberto), nameof(RotuloDoSaibaMais) })
                OnPropertyChanged(p);
        });
    }

    public bool Aberto
    {
        get => _aberto;
        // The button label depends on Aberto, so it is notified only when the value really
        // changes.
        set { if (SetProperty(ref _aberto, value)) OnPropertyChanged(nameof(RotuloDoBotao)); }
    }

    // o botão aponta para a vista que vai abrir — o inverso do rótulo é o desencontro de exibição
    public string RotuloDoBotao => Aberto ? "Recolher ajuda" : "Ajuda";

    // A rota exibida. Mudar de área renova todo o conteúdo derivado dela.
    public string? RotaAtiva
    {
        get => _rota;
        // Setting the same route again does nothing; only a real change refreshes the derived
        // content.
        private set { if (!SetProperty(ref _rota, value)) return; NotificarConteudo(); }
    }

    // Quem navega comunica aqui e não por `RotaAtiva =` direto: mudar de área também zera o foco — o id do campo da área anterior nunca é alguma coisa desta área, e deixá-lo por baixo faria a ajuda daquele campo prevalecer sobre a da tela nova.
    public void NavegouPara(string rota)
    {
        // The last video message belongs to the previous screen, so it is cleared before the new
        // route is announced.
        VozDoVideo = "";
        Chave = null;
        RotaAtiva = rota;
    }

    // Derivada da rota, pela mesma regra do `AjudaConteudo.DaRota`.
    private TelaDaAjuda? TelaAtual => AjudaConteudo.DaRota(RotaAtiva);

    public string? Chave
    {
        get => _chave;
        // A new focused field always closes the Saiba mais text, so the previous field's annex
        // never stays open under the new title.
        private set { if (!SetProperty(ref _chave, value)) return; _saibaMaisAberto = false; NotificarConteudo(); }
    }

    // O resto do texto é derivado de `Atual` e da `TelaAtual` — quando a chave ou a rota mudam, tudo isso muda junto.
    private void NotificarConteudo()
    {
        // Every property read from Atual, Fato or TelaAtual must be in this list, or the view
        // keeps showing the old value after a change.
        foreach (var p in new[] { nameof(TemAjuda), nameof(Titulo), nameof(Onde), nameof(EmMiudos), nameof(Exemplo), nameof(TemExemplo), nameof(TemSaibaMais), nameof(SaibaMaisAberto), nameof(TextoDoAnexo), nameof(RotuloDoSaibaMais), nameof(Aceita), nameof(TemAceita), nameof(CamposDaTela), nameof(TemCamposDaTela), nameof(TemVideo), nameof(RotuloDoVideo) })
            OnPropertyChanged(p);
    }

    // o vídeo é do passo a passo da ÁREA; com um campo em foco basta o texto do campo
    public bool TemVideo => Chave is null && !string.IsNullOrWhiteSpace(TelaAtual?.Video);

    // o que ocorreu na última tentativa de abrir o vídeo
    public string VozDoVideo { get => _vozDoVideo; private set => SetProperty(ref _vozDoVideo, value); }

    /// <summary>
    /// Created lazily on first use. Without a current screen the message is emptied instead of
    /// trying to open anything.
    /// </summary>
    public RelayCommand AbrirVideoCommand => _cmdVideo ??= new(() => VozDoVideo = TelaAtual is { } tela ? VisitarVideo(tela, _abrirLink) : "");
    // o tempo no rótulo de propósito: ir a um site externo de vídeo é caro, o leitor decide se paga antes
    public string RotuloDoVideo => TemVideo && TelaAtual is { } tela ? RotuloDoVideoDe(tela) : "";
    public static string RotuloDoVideoDe(TelaDaAjuda tela) => MinutosDoVideo(tela.VideoSegundos) is { } m ? $"Ver o vídeo ({m} min)" : "Ver o vídeo";
    // o mínimo de 1 min: um vídeo curto nunca arredonda para «0 min»
    public static int? MinutosDoVideo(int? segundos) => segundos is > 0 and var s ? Math.Max(1, (int)Math.Round(s / 60.0, MidpointRounding.AwayFromZero)) : null;
    // Sem vídeo gravado ainda, diz isso em vez de calar. O retorno vem de `LinkExterno.Visitar`.
    public static string VisitarVideo(TelaDaAjuda tela, Action<string>? abrir = null) => string.IsNullOrWhiteSpace(tela.Video)
        ? $"A tela «{tela.Rotulo}» ainda não tem vídeo de passo a passo."
        : LinkExterno.Visitar(tela.Video, abrir);

    // A ajuda redigida do campo em foco, na área aberta; null quando não há
    private AjudaDeCampo? Atual => CatalogoAjuda.De(Chave, RotaAtiva);

    // O fato do campo derivado do id: rótulo e o que ele aceita
    private CampoDaAjuda? Fato => CatalogoAjuda.Derivada(Chave);

    // Há ajuda própria só quando o campo em foco tem texto redigido.
    public bool TemAjuda => Atual is not null;

    public string Onde => Atual?.Onde ?? "";
    /// <summary>
    /// When a field has no written help, its derived label stands in. With no focus, the screen
    /// title is used.
    /// </summary>
    public string Titulo => Atual?.Titulo ?? Chave switch { null => TituloDaTela, _ => Fato?.Rotulo ?? TituloDaTela };

    // título da tela real (o caminho do menu lateral), ou grupo › rótulo quando o menu não a conhece
    private string TituloDaTela => TelaAtual is { } t
        ? MenuPrincipal.CaminhoDe(t.Rota) ?? $"{t.Grupo} › {t.Rotulo}"
        : "Ajuda";
    /// <summary>
    /// There are three fallbacks: a focused field without its own text, a screen with no field in
    /// focus, and no screen at all.
    /// </summary>
    public string EmMiudos => Atual is { } atual
        ? atual.EmMiudos
        : Chave is not null
            ? "Este item ainda não tem uma explicação própria." + (TelaAtual?.OQueFaz is { Length: > 0 } faz ? $"\n\nO que esta tela faz: {faz}" : "")
            : TelaAtual is { } t
                ? $"{t.OQueFaz ?? "A descrição desta tela ainda não foi escrita — abaixo está o que ela oferece, derivado do próprio código."}\n\nClique num campo (ou navegue com Tab) e a ajuda dele aparece aqui."
                : "Clique num campo (ou navegue com Tab) e a ajuda dele aparece aqui.";

    // o vocabulário e o tamanho aceito no campo — informação sem equivalente no leitor de tela
    public string Aceita => Chave is null ? "" : Fato?.Aceita ?? "";
    public bool TemAceita => !string.IsNullOrWhiteSpace(Aceita);
    // o que a tela oferece, campo a campo — sem isto quem não vê a tela não sabe o que se pode editar nela
    public string CamposDaTela => Chave is null && TelaAtual is { Campos.Count: > 0 } tela
        ? string.Join("\n", tela.Campos.Select(f => (f.Titulo ?? f.Rotulo) is { } r ? $"· {r}{(f.Aceita is { Length: > 0 } a ? " — " + f.Aceita : "")}" : null).Where(s => s is not null))
        : "";
    public bool TemCamposDaTela => !string.IsNullOrWhiteSpace(CamposDaTela);

    public string Exemplo => Atual?.Exemplo ?? "";
    public bool TemExemplo => !string.IsNullOrWhiteSpace(Exemplo);

    /// <summary>
    /// True only when the anchor also resolves to a section of the annex. A dangling anchor shows
    /// no button.
    /// </summary>
    public bool TemSaibaMais => Atual?.AncoraDoAnexo is { } a && AnexoI.Secao(a) is { };
    /// <summary>
    /// The toggle can stay true after the annex disappears. This hides it without resetting the
    /// toggle.
    /// </summary>
    public bool SaibaMaisAberto => _saibaMaisAberto && TemSaibaMais;
    // O rótulo não compõe o texto do anexo: o leitor leria o anexo inteiro ao atravessar o botão.
    public string RotuloDoSaibaMais => _saibaMaisAberto
        ? "Fechar o texto do ANEXO I"
        : $"Saiba mais — ANEXO I §{Atual?.AncoraDoAnexo} (texto integral)";
    public string TextoDoAnexo => Atual?.AncoraDoAnexo is { } a ? AnexoI.Secao(a)?.Texto ?? "" : "";

    // o retorno da ação diz o que ocorreu na tentativa
    private string _vozDoVideo = "";

    public RelayCommand AlternarCommand { get; }

    // O texto do Saiba mais abre DENTRO do painel de ajuda — não numa janela à parte.
    public RelayCommand SaibaMaisCommand { get; }
    private bool _saibaMaisAberto;
    private readonly Action<string>? _abrirLink;
    /// <summary>
    /// A null id clears the key, so the panel goes back to the screen's help.
    /// </summary>
    public void FocouEm(string? automationId)
    {
        // trocar o texto porque o foco foi para um controle da própria ajuda apagaria a explicação que se está lendo
        if (automationId is not null && automationId.StartsWith("ajuda-", StringComparison.Ordinal))
            return;
        // o foco no hospedeiro não muda o texto da ajuda
        if (automationId == "hospedeiro")
            return;
        Chave = automationId;
    }
}

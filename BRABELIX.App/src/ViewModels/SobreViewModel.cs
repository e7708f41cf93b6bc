using System;
using System.Collections.Generic;
using BRABELIX.App.Services;
using BRABELIX.Motores;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// A tela Sobre: o produto, a versão, o que o BRABELIX faz e o que ele NÃO faz,
/// a base aberta e as fontes dos dados de referência, com os links abertos só
/// ao clicar, no NAVEGADOR padrão.
/// </summary>
public sealed class SobreViewModel : ViewModelBase
{
    private readonly SessaoBanco _sessao;
    private CommunityToolkit.Mvvm.Input.RelayCommand<string>? _cmdAbrirLink;

    /// <summary>O resultado da última abertura de link.</summary>
    public string ResultadoLink { get; private set; } = "";

    public SobreViewModel(SessaoBanco sessao)
    {
        _sessao = sessao;
    }

    public string Produto => "BRABELIX — Gestão Financeira Pessoal";

    /// <summary>O NÚMERO da versão junto da origem da compilação; sem número,
    /// diz-se «(desconhecida)».</summary>
    public string Versao
    {
        get
        {
            var numero = CarimboDaBuild.NumeroDaVersao;
            // When Origem already starts with the number, it is shown alone so the version is not
            // printed twice.
            return numero is { Length: > 0 } && CarimboDaBuild.Origem.StartsWith(
                numero, StringComparison.Ordinal)
                ? CarimboDaBuild.Origem
                : (numero is { Length: > 0 } ? numero : "(desconhecida)") + " — " + CarimboDaBuild.Origem;
        }
    }

    public string OQueE =>
        "Os seus dados ficam num arquivo no SEU computador. O BRABELIX funciona sem " +
        "internet e não pede cadastro para abrir. Ele NÃO transmite declaração à Receita, " +
        "NÃO gera arquivo .DBK e NÃO substitui o programa oficial: o que ele faz é apurar e " +
        "mostrar os valores para você conferir e transcrever.";

    /// <summary>
    /// The null check on _sessao covers a session the constructor received as null.
    /// </summary>
    public string BaseAberta => _sessao?.CaminhoAtual ?? "(nenhuma base aberta)";

    /// <summary>As fontes dos dados de referência do programa.</summary>
    public IReadOnlyList<Vocabulario.AtribuicaoDasFontes.Fonte> Fontes =>
       Vocabulario.AtribuicaoDasFontes.DoPrograma;

    public string TituloFontes => "Fontes dos dados de referência";

    public string NotaFontes =>
        "Em cálculo fiscal o BRABELIX usa somente a cotação divulgada pelo " +
        "Banco Central do Brasil. Detalhes na Ajuda (F1).";

    public Action<string>? AbrirNavegador { get; set; }
    public CommunityToolkit.Mvvm.Input.RelayCommand<string> AbrirLinkCommand =>
        _cmdAbrirLink ??= new CommunityToolkit.Mvvm.Input.RelayCommand<string>(url =>
        {
            // Blank links are ignored and leave ResultadoLink untouched.
            if (string.IsNullOrWhiteSpace(url)) { return; }
            // The browser-opening action is handed over at click time, so it can be set any time
            // after construction.
            ResultadoLink = LinkExterno.Visitar(url, AbrirNavegador);
            OnPropertyChanged(nameof(ResultadoLink));
        });
}

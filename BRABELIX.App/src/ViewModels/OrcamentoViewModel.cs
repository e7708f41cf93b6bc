using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.Contracts;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>Uma o&#231;&#227;o de ativo reutiliz&#225;vel (M4): por categoria (Investimentos) ou na cabe&#231;a do painel de A&#231;&#245;es.</summary>
public sealed record AtivoOpcao(long Id, string Ticker, string Rotulo)
{
    public override string ToString() => Rotulo;
}

/// <summary>Uma linha do or&#231;amento deste m&#234;s (V1.3.a): por categoria, o teto, o gasto real e os percentuais, com a barra que estufa.</summary>
public sealed class LinhaOrcamentoVM : ObservableObject
{
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// The typed cap starts as the current cap formatted for pt-BR, so TetoMudou is false until the
    /// user edits it.
    /// </summary>
    public LinhaOrcamentoVM(LinhaOrcamento l) { L = l; _tetoDigitado = OrcadoFmt; }

    public LinhaOrcamento L { get; }

    /// <summary>Marca ou desmarca a linha: se o que sobrou no m&#234;s passa adiante ou n&#227;o.</summary>
    public IRelayCommand? AlternarSobraCommand { get; init; }

    /// <summary>Voc&#234; digitou um valor de teto: este comando grava.</summary>
    public IRelayCommand? GravarTetoCommand { get; init; }

    /// <summary>Tira esta categoria do or&#231;amento deste m&#234;s.</summary>
    public IRelayCommand? TirarTetoCommand { get; init; }

    /// <summary>Texto do bot&#227;o de tirar do or&#231;amento.</summary>
    public string NomeDoTirar => "Tirar " + Categoria + " do orçamento deste mês";

    public bool LevaSobra => L.LevaSobra;

    /// <summary>Tem sobra do m&#234;s anterior somada.</summary>
    public bool TemSobraTrazida => L.SobraTrazida > 0m;

    public string SobraTrazidaFmt
        => !TemSobraTrazida ? "" : "+" + L.SobraTrazida.ToString("N2", Br) + " que sobrou do mês anterior";

    public string Categoria => L.Categoria;
    public bool TemTeto => L.TemTeto;
    /// <summary>
    /// The absolute value is shown, so the sign of Orcado never reaches the screen.
    /// </summary>
    public string OrcadoFmt => TemTeto ? Math.Abs(L.Orcado).ToString("N2", Br) : "";
    public string RealizadoFmt => Math.Abs(L.Realizado).ToString("N2", Br);
    /// <summary>A folga da linha: o que sobrou no m&#234;s.</summary>
    public decimal Sobra => L.Folga;
    /// <summary>
    /// A plus sign marks a positive margin; negative values already carry their own minus sign, and
    /// zero gets no sign.
    /// </summary>
    public string DesvioFmt => TemTeto ? (Sobra > 0m ? "+" : "") + Sobra.ToString("N2", Br) : "";
    /// <summary>
    /// The sign of Disponivel decides the direction of the overrun test: when Disponivel is
    /// negative, Realizado counts as over the cap once it is lower (more negative) than Disponivel;
    /// otherwise once it is higher.
    /// </summary>
    public bool Estourou => L.Disponivel < 0 ? L.Realizado < L.Disponivel : L.Realizado > L.Disponivel;

    // Teto digitado direto na linha.
    private string _tetoDigitado;
    public string TetoDigitado
    {
        get => _tetoDigitado;
        // Null is stored as an empty string, and TetoMudou is raised only when the text really
        // changed.
        set { if (SetProperty(ref _tetoDigitado, value ?? "")) OnPropertyChanged(nameof(TetoMudou)); }
    }
    /// <summary>
    /// The typed text is compared with OrcadoFmt as formatted text, so "2000" differs from
    /// "2.000,00" and counts as a change. Blank or whitespace input never counts as a change.
    /// </summary>
    public bool TetoMudou => (_tetoDigitado ?? "").Trim() != OrcadoFmt
                             && (_tetoDigitado ?? "").Trim().Length > 0;
    public string NomeDoTeto => TemTeto
        ? "Teto de " + Categoria + " neste mês (digite o valor e tecle Enter)"
        : Categoria + " não tem teto: digite o valor e tecle Enter";
    public string NomeDoGravar => "Gravar o teto de " + Categoria;

    /// <summary>
    /// The bar width is clamped at 100 so an overrun never draws past the track; PercentualFmt
    /// still reports the unclamped value, e.g. 135.
    /// </summary>
    public double Percentual => TemTeto ? (double)Math.Min(100, L.PercentualUsado) : 0;

    /// <summary>Tem barra: uma categoria de gasto com teto.</summary>
    public bool TemBarra => TemTeto && L.Disponivel < 0;
    /// <summary>At&#233; 80% do teto usado: dentro do plano.</summary>
    public bool BarraVerde => TemBarra && L.PercentualUsado <= 80;
    /// <summary>Entre 80% e 100%: perto do teto.</summary>
    public bool BarraAmbar => TemBarra && L.PercentualUsado > 80 && L.PercentualUsado <= 100;
    /// <summary>Passou do teto: estourou.</summary>
    public bool BarraVermelha => TemBarra && L.PercentualUsado > 100;

    public string PercentualFmt => !TemTeto ? "sem teto"
        : !TemBarra ? ""
        : L.PercentualUsado > 100 ? L.PercentualUsado.ToString("0", Br) + "% usado, passou do teto"
        : L.PercentualUsado > 80 ? L.PercentualUsado.ToString("0", Br) + "% usado, perto do teto"
        : L.PercentualUsado.ToString("0", Br) + "% usado";

    public string UsoFmt => !TemBarra ? ""
        : L.Gasto.ToString("N2", Br) + " de " + Math.Abs(L.Disponivel).ToString("N2", Br);
    /// <summary>Valor e percentual dentro da barra: "690,34 de 2.000,00 · 35% usado".</summary>
    public string UsoComPercentualFmt => TemBarra ? UsoFmt + " · " + PercentualFmt : PercentualFmt;

    /// <summary>Mostra quem gastou na linha.</summary>
    public bool MostraDeQuem { get; init; }
    public bool TemDeQuem => MostraDeQuem && TemTeto && L.DeQuem.Length > 0;
    public string DeQuemFmt => TemDeQuem ? "De quem: " + L.DeQuem : "";

    public string NomeAcessivel => TemTeto
        ? $"{Categoria}{(TemDeQuem ? " (de " + L.DeQuem + ")" : "")}: teto {OrcadoFmt}, gasto {RealizadoFmt}, {PercentualFmt}, sobra {DesvioFmt}"
        : Categoria + ": sem teto, gasto " + RealizadoFmt;
}

using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BRABELIX.App.Services;

namespace BRABELIX.App.Views;

/// <summary>Janela de abertura: a marca, enquanto o programa monta a janela principal.
/// Os quadrantes do losango aparecem um a um; a barra inferior mostra a etapa da inicialização.
/// Quem decide QUANDO fechar é o código de inicialização — esta classe só desenha, mostra a etapa
/// e o andamento da verificação de atualização.</summary>
public partial class JanelaDeAbertura : Window, IPainelDaAtualizacao
{
    public const int Etapas = 4;

    /// <summary>Tempo mínimo na tela: o suficiente para o último quadrante aparecer,
    /// sem o usuário esperar uma animação de propósito quando a montagem termina rápido.</summary>
    public static readonly TimeSpan MinimoNaTela = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// Four quadrants at 250 ms each light the last one at about 1000 ms, within the 1500 ms
    /// minimum on screen.
    /// </summary>
    private readonly DispatcherTimer _montagem = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private int _quadrante;

    public JanelaDeAbertura()
    {
        InitializeComponent();

        Versao.Text = "versão " + VersaoDoPrograma();
        _montagem.Tick += (_, _) => Montar();
        // The animation starts only once the window is open, so no quadrant is lit before the
        // window shows.
        Opened += (_, _) => _montagem.Start();
        Closed += (_, _) => _montagem.Stop();
    }

    /// <summary>BRABELIX_SEM_ABERTURA=1 desliga a janela de abertura.</summary>
    public static bool Ligada => Environment.GetEnvironmentVariable("BRABELIX_SEM_ABERTURA") != "1";

    /// <summary>Versão de exibição do programa.</summary>
    public static string VersaoDoPrograma() => CarimboDaBuild.NumeroDaVersao;

    /// <summary>Atualiza o texto da etapa (thread de UI).</summary>
    public void Etapa(string texto, int passo)
    {
        Status.Text = texto;
        // Etapas must match Maximum="4" of Barra in the XAML; a step above 4 stays at a full bar
        // and a negative one at an empty bar.
        Barra.Value = Math.Clamp(passo, 0, Etapas);
    }

    // Verificação de atualização sobreposta (IPainelDaAtualizacao)
    public event Action? PediuParaPular;

    /// <summary>Mostra o texto e o andamento da atualização e, quando permitido, oferece
    /// abrir sem atualizar.</summary>
    public void Mostrar(string texto, int progresso, bool podePular)
    {
        Status.Text = texto;
        BarraDaAtualizacao.IsVisible = true;
        // BarraDaAtualizacao runs from 0 to 100, so progress is clamped to that range.
        BarraDaAtualizacao.Value = Math.Clamp(progresso, 0, 100);
        AbrirSemAtualizar.IsVisible = podePular;
    }

    public void Recolher()
    {
        BarraDaAtualizacao.IsVisible = false;
        AbrirSemAtualizar.IsVisible = false;
    }

    private void AoAbrirSemAtualizar(object? sender, RoutedEventArgs e)
    {
        // The button is hidden before PediuParaPular is raised, so a second click cannot raise the
        // event again.
        AbrirSemAtualizar.IsVisible = false;
        Status.Text = "Abrindo sem atualizar…";
        PediuParaPular?.Invoke();
    }

    /// <summary>A cada 250 ms acende o próximo quadrante, um a um; depois do quarto, o
    /// cronômetro para. Os quatro ficam visíveis até o código de inicialização fechar a janela.</summary>
    private void Montar()
    {
        var quadrante = _quadrante switch
        {
            0 => QuadranteReceitas,
            1 => QuadranteDespesas,
            2 => QuadrantePatrimonio,
            3 => QuadranteInvestimentos,
            _ => null
        };
        // After the fourth tick the index is 4 and matches no quadrant, so the timer stops here;
        // the lit quadrants stay at opacity 1 until the window closes.
        if (quadrante == null) { _montagem.Stop(); return; }
        quadrante.Opacity = 1;
        _quadrante++;
    }
}

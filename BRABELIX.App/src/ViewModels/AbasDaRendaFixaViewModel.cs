/*
 * Tracks which of three fixed-income tab routes is active and asks an injected navigation function
 * to switch to another. The active route is fixed in the constructor. The tab command only calls
 * navigation and re-raises the three flag notifications, so bound views re-read them.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BRABELIX.App.ViewModels;

/// <summary>As abas da renda fixa: diz qual está ativa e pede a navegação para a escolhida.</summary>
public sealed class AbasDaRendaFixaViewModel : ViewModelBase
{
    /// <summary>As rotas das três abas.</summary>
    public const string RotaAplicacoes = "tela.aplicacoes";
    public const string RotaPrevidencia = "tela.previdencia";
    public const string RotaComeCotas = "tela.come-cotas";

    private readonly Func<string, string> _navegar;

    public AbasDaRendaFixaViewModel(string ativa, Func<string, string> navegar)
    {
        // An unknown route falls back to RotaAplicacoes, so exactly one of the three flags is
        // true.
        Ativa = ativa is RotaAplicacoes or RotaPrevidencia or RotaComeCotas ? ativa : RotaAplicacoes;
        _navegar = navegar;
    }

    public string Ativa { get; }
    public bool AplicacoesAtiva => Ativa == RotaAplicacoes;
    public bool PrevidenciaAtiva => Ativa == RotaPrevidencia;
    public bool ComeCotasAtiva => Ativa == RotaComeCotas;

    /// <summary>O aviso devolvido pela navegação quando a aba não trocou.</summary>
    private string? _aviso;
    public string? Aviso { get => _aviso; private set => SetProperty(ref _aviso, value); }

    private RelayCommand<string>? _cmdVerAba;

    public RelayCommand<string> VerAbaCommand => _cmdVerAba ??= new RelayCommand<string>(rota =>
    {
        // A null route, the active route or a missing navigator skips navigation but still
        // re-notifies the flags, so views show Ativa again.
        if (rota is null || rota == Ativa || _navegar is null)
        { foreach (var p in new[] { nameof(AplicacoesAtiva), nameof(PrevidenciaAtiva), nameof(ComeCotasAtiva) }) OnPropertyChanged(p); return; }
        // A non-null result means the tab didn't change. Ativa never changes here, so the flags
        // are re-raised to restore the view.
        Aviso = _navegar(rota);
        if (Aviso is not null) foreach (var p in new[] { nameof(AplicacoesAtiva), nameof(PrevidenciaAtiva), nameof(ComeCotasAtiva) }) OnPropertyChanged(p);
    });
}

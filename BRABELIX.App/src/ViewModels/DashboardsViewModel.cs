using System;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using BRABELIX.App.Services;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Maestro da tela Dashboards. Compõe o cockpit, os relatórios, a projeção
/// de cinco anos e os donuts do período (despesas e receitas separados).
/// </summary>
public sealed class DashboardsViewModel : ViewModelBase
{
    private readonly Func<string, string>? _navegar;

    // Voz da última navegação pedida pela tela.
    private string _voz = "";

    /// <summary>
    /// Created lazily on first read of AbrirCommand and reused afterwards, so bindings always see
    /// the same command instance.
    /// </summary>
    private RelayCommand<string>? _cmdAbrir;

    public DashboardsViewModel(SqliteConnection conn,
                               string? hojeIso = null,
                               Func<string, string>? navegar = null,
                               PreferenciasService? prefs = null)
    {
        _navegar = navegar;

        // The cockpit lists at most ten items; every child gets the same optional reference date
        // so all panels describe the same day.
        Cockpit    = new CockpitViewModel(conn, ultimosN: 10, hojeIso: hojeIso);
        Relatorios = new RelatoriosViewModel(conn, hojeIso);

        // Projeção de cinco anos, com as preferências do usuário.
        Projecao = new ProjecaoViewModel(conn, hojeIso, prefs);

        // Um donut para despesas e outro para receitas.
        Despesas = new DonutDoPeriodoVM(conn, hojeIso, despesas: true);
        // Both donuts share one connection and date and differ only in the despesa flag.
        Receitas = new DonutDoPeriodoVM(conn, hojeIso, despesas: false);
    }

    /// <summary>Donut do período, DESPESAS.</summary>
    public DonutDoPeriodoVM Despesas { get; }

    /// <summary>Donut do período, RECEITAS.</summary>
    public DonutDoPeriodoVM Receitas { get; }

    public CockpitViewModel Cockpit { get; }
    public RelatoriosViewModel Relatorios { get; }

    /// <summary>Projeção de cinco anos exibida na tela.</summary>
    public ProjecaoViewModel Projecao { get; }

    /// <summary>Há pelo menos um ano na projeção.</summary>
    public bool TemBarrasDaProjecao => Projecao.Anos.Count > 0;

    /// <summary>
    /// Texto exibido quando a projeção não tem barras.
    /// </summary>
    public string VozDaProjecao => TemBarrasDaProjecao
        ? ""
        : "As barras aparecem depois que você informa o retorno esperado em Projeções: FIRE e Monte Carlo — o BRABELIX não escolhe esse número por você.";

    /// <summary>Voz da última navegação.</summary>
    public string Voz
    {
        get => _voz;
        // TemVoz is computed from Voz, so its change is raised only when the stored text really
        // changed.
        private set { if (SetProperty(ref _voz, value)) OnPropertyChanged(nameof(TemVoz)); }
    }

    public bool TemVoz => Voz.Length > 0;

    /// <summary>
    /// Comando <c>AbrirCommand</c>: entrega a rota recebida como CommandParameter
    /// ao delegate de navegação recebido no construtor e mostra a voz devolvida.
    /// </summary>
    public RelayCommand<string> AbrirCommand => _cmdAbrir ??= new RelayCommand<string>(rota =>
    {
        // A null or empty route does nothing and keeps the previous voice on screen.
        if (string.IsNullOrEmpty(rota))
            return;
        // The delegate's result is coalesced to an empty string, so a null return clears the voice
        // and hides it through TemVoz instead of leaving Voz null.
        Voz = _navegar is not null
            ? _navegar(rota) ?? ""
            : "Esta tela não tem como abrir a tela de origem.";
    });
}

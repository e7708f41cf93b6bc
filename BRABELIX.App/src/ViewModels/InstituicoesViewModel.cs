using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using BRABELIX.App.Services;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Migration.Migrations;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Consulta à lista de instituições financeiras do Bacen, com busca pelo nome e pelo número-código.
/// </summary>
public sealed class InstituicoesViewModel : ViewModelBase
{
    private readonly InstituicaoRepository _repo;

    public ObservableCollection<Instituicao> Linhas { get; } = new();

    private string _filtro = "";
    public string Filtro
    {
        get => _filtro;
        set { if (SetProperty(ref _filtro, value)) Recarregar(); }
    }

    public InstituicoesViewModel(SqliteConnection conn)
    {
        _repo = new InstituicaoRepository(conn);
        // The total is counted once on construction and does not follow later changes to the list.
        Total = _repo.Listar().Count;
        Recarregar();
    }

    public int Total { get; }
    public bool Vazio => Linhas.Count == 0;
    public string QuantosFmt => Total.ToString("N0", CultureInfo.GetCultureInfo("pt-BR"));

    public string Resumo => !string.IsNullOrWhiteSpace(Filtro)
        ? Linhas.Count == 0
            ? $"Nenhuma instituição com «{Filtro.Trim()}» — confira o nome reduzido ou o número-código."
            : $"{Linhas.Count} de {Total} com «{Filtro.Trim()}»."
        : $"{Total} instituições na lista.";

    /// <summary>De onde vem a lista que está na base: a origem anotada na primeira linha.</summary>
    public string Origem =>
        Linhas.Count > 0 ? Linhas[0].Origem : "";

    /// <summary>
    /// O operador acha a instituição também pelo nome QUE USA no cartão, não só pelo nome da lista do
    /// Bacen: casa o nome e os apelidos das instituições de cartão e devolve a da lista pelo CÓDIGO.
    /// </summary>
    private IEnumerable<Instituicao> PelosApelidos(string filtro)
    {
        var chave = M090_Instituicoes.Normalizar(filtro);
        // Below two characters of normalized text nothing is matched by alias.
        if (chave.Length < 2) yield break; // "a" casaria com quase toda instituição do país

        var todas = _repo.Listar(); // varrer a lista em memória em vez de ir ao SQL de novo
        foreach (var (nome, codigo, apelidos) in ConciliacaoDoOpenFinance.InstituicoesDeCartao)
        {
            var casa = M090_Instituicoes.Normalizar(nome).Contains(chave, StringComparison.Ordinal)
                    || apelidos.Any(p => M090_Instituicoes.Normalizar(p).Contains(chave, StringComparison.Ordinal));
            if (!casa) continue;

            // Leading zeros are dropped before comparing, so a code stored as "00341" matches
            // "341".
            var achada = todas.FirstOrDefault(i => i.Codigo is not null && i.Codigo.TrimStart('0') == codigo);
            if (achada is not null) yield return achada;
        }
    }

    private void Recarregar()
    {
        Linhas.Clear();
        IEnumerable<Instituicao> resultados = string.IsNullOrWhiteSpace(Filtro)
            ? _repo.Listar()
            : PelosApelidos(Filtro).Concat(_repo.Buscar(Filtro, 200))
                                   .DistinctBy(x => x.Id);
        foreach (var i in resultados) Linhas.Add(i);
        // Vazio, Resumo and Origem read Linhas, so they are notified after the list is refilled.
        OnPropertyChanged(nameof(Vazio));
        OnPropertyChanged(nameof(QuantosFmt));
        OnPropertyChanged(nameof(Resumo));
        OnPropertyChanged(nameof(Origem));
    }
}

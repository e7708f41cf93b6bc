using System.Text.Json;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// O cabeçalho de uma instituição na lista dos extratos por origem.
/// </summary>
public sealed class CabecalhoDaInstituicao : ObservableObject
{
    private bool _conectada;
    private string _situacao = "";
    private string _avisoDaPluggy = "";

    public CabecalhoDaInstituicao(
        string nome, bool temInstituicao, IReadOnlyList<Conta> contas)
    {
        Nome = nome;
        TemInstituicao = temInstituicao;
        // Computed once from the accounts given here, so it does not follow later changes to the
        // list.
        Subtitulo = ContasViewModel.SubtituloDoGrupo(contas);
        // Only an institution with at least one account whose type takes Open Finance can offer
        // the connect button.
        PodeLigar = temInstituicao
            && contas.Any(c => ContasViewModel.TipoRecebeOpenFinance(c.Tipo));
    }

    public string Nome { get; }
    public bool TemInstituicao { get; }

    /// <summary>As iniciais da instituição, para a marca do cabeçalho. As
    /// iniciais deixam a instituição reconhecível sem depender da cor.</summary>
    public string Sigla => new string(Nome
        .Where(char.IsLetterOrDigit)
        .Take(2)
        .ToArray())
        .ToUpperInvariant();

    public string Subtitulo { get; }
    public bool PodeLigar { get; }

    public bool Conectada
    {
        get => _conectada;
        set
        {
            // The button text depends on this flag, so both are re-announced, but only when the
            // value actually changed.
            if (SetProperty(ref _conectada, value))
            {
                OnPropertyChanged(nameof(RotuloDoBotao));
                OnPropertyChanged(nameof(NomeAcessivelDoBotao));
            }
        }
    }

    public string Situacao
    {
        get => _situacao;
        set => SetProperty(ref _situacao, value);
    }

    /// <summary>
    /// O que a Pluggy diz sobre o estado atual das ligações destas contas.
    /// Vazio quando não há nada a avisar.
    /// </summary>
    public string AvisoDaPluggy
    {
        get => _avisoDaPluggy;
        set
        {
            // TemAvisoDaPluggy is derived from this text, so it is notified together with it.
            if (SetProperty(ref _avisoDaPluggy, value))
                OnPropertyChanged(nameof(TemAvisoDaPluggy));
        }
    }

    /// <summary>
    /// An empty string means nothing to warn about.
    /// </summary>
    public bool TemAvisoDaPluggy => AvisoDaPluggy.Length > 0;

    public string RotuloDoBotao => Conectada
        ? "Conferir as ligações"
        : "Conectar ao Open Finance";

    public string NomeAcessivelDoBotao => Conectada
        ? $"Conferir as ligações de {Nome} com o Open Finance"
        : $"Conectar {Nome} ao Open Finance";

    /// <summary>
    /// Lets the list or combo show the name without a template.
    /// </summary>
    public override string ToString() => Nome;
}

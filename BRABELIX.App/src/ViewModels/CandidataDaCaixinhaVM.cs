using CommunityToolkit.Mvvm.ComponentModel;
using System.Globalization;

namespace BRABELIX.App.ViewModels;

/// <summary>Um produto da Caixinha que se pode marcar numa lista — o rótulo diz o nome, o saldo e se veio pelo
/// Open Finance</summary>
public sealed class CandidataDaCaixinhaVM : ObservableObject
{
    private static readonly CultureInfo Br = new("pt-BR");
    private bool _marcada;

    public CandidataDaCaixinhaVM(long id, string nome, decimal saldo, bool doOpenFinance)
    {
        Id = id;
        // The label is built once from the values given here and does not follow later changes to
        // the product, e.g. "CDB · 1.250,00 · pelo Open Finance".
        Rotulo = nome + " · " + saldo.ToString("N2", Br) + (doOpenFinance ? " · pelo Open Finance" : "");
    }

    public long Id { get; }

    /// <summary>o que a tela mostra — o nome, o saldo, e a procedência em palavras</summary>
    public string Rotulo { get; }

    public bool Marcada
    {
        get => _marcada;
        // Marking only changes this flag and raises the change notice; whoever owns the list reads
        // the marked items.
        set => SetProperty(ref _marcada, value);
    }
}

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>um item como aparece na tela da Caixinha — os textos das colunas da tabela, o saldo, e o texto do
/// saldo novo que se edita</summary>
public sealed class ItemDaCaixinhaVM : ObservableObject
{
    public ItemDaCaixinhaVM(ItemDaCaixinha item, CaixinhaViewModel dona)
    {
        Item = item;
        // The edit box starts with the current formatted balance, so confirming without typing
        // writes back the same value.
        _novoSaldo = item.SaldoFmt;
        // Both commands hand this row to the owning screen, which does the saving and removal;
        // this row changes no data itself.
        AtualizarSaldoCommand = new RelayCommand(() => dona.AtualizarSaldoDoItem(this));
        TirarCommand = new RelayCommand(() => dona.TirarItem(this));
    }

    public ItemDaCaixinha Item { get; }

    /// <summary>o Id do produto na base</summary>
    public long Id => Item.Id;

    public string Nome => Item.Nome;
    public string Linha1 => $"{Item.TipoTxt} · {Item.EmissorTxt} · {Item.TaxaTxt}";
    public string Linha2 => $"início {Item.InicioFmt} · vencimento {Item.VencimentoFmt} · aplicado {Item.AplicadoFmt} · {Item.OrigemTxt}";

    public string SaldoFmt => Item.SaldoFmt;

    /// <summary>se ele chegou pelo Open Finance</summary>
    public bool DoOpenFinance => Item.DoOpenFinance;

    private string _novoSaldo;

    /// <summary>o texto do saldo novo, como o usuário o digitou (caixa vazia = limpar o saldo)</summary>
    public string NovoSaldo
    {
        get => _novoSaldo;
        // Null is stored as "", so the owner always gets a string; an empty box means clearing the
        // balance.
        set => SetProperty(ref _novoSaldo, value ?? "");
    }

    public RelayCommand AtualizarSaldoCommand { get; }
    public RelayCommand TirarCommand { get; }
}

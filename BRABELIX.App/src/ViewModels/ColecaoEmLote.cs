using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace BRABELIX.App.ViewModels;

/// <summary>Coleção observável que troca todo o conteúdo de uma vez, com um único aviso de Reset.</summary>
public sealed class ColecaoEmLote<T> : ObservableCollection<T>
{
    public void Trocar(IEnumerable<T> itens)
    {
        // Must run before touching Items: it throws if a CollectionChanged handler is still
        // running, which a bulk swap would corrupt.
        CheckReentrancy();
        // Writing to Items directly skips the per-item events; one Reset at the end replaces them
        // all, so the view rebuilds once.
        Items.Clear();
        foreach (var item in itens) Items.Add(item);
        // Count and the indexer are raised by hand because the bypassed Clear/Add no longer raise
        // them.
        OnPropertyChanged(new PropertyChangedEventArgs("Count"));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}

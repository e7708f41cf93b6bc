using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using BRABELIX.Import.Nota;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// ViewModel de um item da nota: adapta ItemNota para a UI.
/// O ObservableObject permite que XAML faça binding a Incluir (atualização em tempo real).
/// </summary>
public sealed class ItemNotaVM : ObservableObject
{
    private readonly ItemNota _item;

    public ItemNotaVM(ItemNota item) => _item = item;

    /// <summary>Tipo do negócio (compra ou venda).</summary>
    public string  Tipo      => _item.Negocio.Tipo;

    /// <summary>true se é uma compra, false se é venda.</summary>
    public bool    EhCompra  => _item.Negocio.EhCompra;


    /// <summary>Rótulo do ativo negociado.</summary>
    public string Ticker     => _item.Negocio.Rotulo;

    /// <summary>Quantidade formatada pt-BR (ex: 1000).</summary>
    public string QuantidadeFmt => _item.Negocio.Quantidade.ToString("N0", Br);

    /// <summary>Preço unitário formatado pt-BR (ex: 40,84).</summary>
    public string PrecoFmt      => _item.Negocio.Preco.ToString("N2", Br);

    /// <summary>Valor do negócio formatado pt-BR (ex: 40.840,00).</summary>
    public string ValorFmt      => _item.Negocio.Valor.ToString("N2", Br);

    /// <summary>Rateio proporcional da despesa (ex: 0,08).</summary>
    public string CustoRateadoFmt => _item.CustoRateado.ToString("N2", Br);

    /// <summary>Ícone textual de status: ✓ (entra) ou ✗ (barrado).</summary>
    public string StatusIcone =>
        _item.Status is StatusNegocio.Importavel ? "✓" : "✗";

    /// <summary>true quando o negócio está pronto para importação.</summary>
    public bool Entra => _item.Status == StatusNegocio.Importavel;

    /// <summary>
    /// Motivo de barramento.
    /// </summary>
    public string Motivo => _item.Motivo;

    /// <summary>Reflete e permite editar <see cref="ItemNota.Incluir"/> pela checkbox.</summary>
    public bool Incluir
    {
        get => _item.Incluir;
        set
        {
            // Setting the same value raises no notification, so bindings do not loop back into the
            // setter.
            if (_item.Incluir == value) return;
            // Writes straight into the wrapped ItemNota, so whoever holds that item sees the
            // checkbox choice without copying it back.
            _item.Incluir = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Descrição completa para NVDA/leitores de tela.
    /// Linha lógica legível de ponta a ponta.
    /// </summary>
    public string NomeAcessivel => $"{Tipo} {Ticker} · {QuantidadeFmt} × {PrecoFmt} · {Motivo}";

    // CultureInfo para formatação de decimal no padrão brasileiro
    private static readonly CultureInfo Br = new("pt-BR");
}

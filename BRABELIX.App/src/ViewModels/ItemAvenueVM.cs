/*
 * Wraps one parsed Avenue spreadsheet item as a row of the review table, turning its date, type
 * and US dollar value into display text and saying whether it is importable. Incluir reads and
 * writes the wrapped item's own flag, so the user's choice is kept on the item itself, and
 * notification fires only when the value really changes. NomeAcessivel joins the formatted fields
 * for screen readers and appends the reason only on rows that are not importable.
 */
using BRABELIX.Vocabulario;
using ImportAvenue = BRABELIX.Import.Avenue;

namespace BRABELIX.App.ViewModels;

/// <summary>Uma linha da tabela de conferência da planilha da Avenue.</summary>
public sealed class ItemAvenueVM : ViewModelBase
{
    /// <summary>
    /// With pt-BR and the N2 format, 1234.5 is shown as "1.234,50": dot for thousands, comma for
    /// decimals.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");
    private readonly ImportAvenue.ItemAvenue _item;

    public ItemAvenueVM(ImportAvenue.ItemAvenue item) => _item = item;

    public ImportAvenue.ItemAvenue Item => _item;
    public string DataFmt => DataDoDominio.ParaTela(_item.Linha.DataIso);
    public string TipoFmt => _item.Linha.Tipo switch
    {
        ImportAvenue.TipoAvenue.Compra => "compra",
        ImportAvenue.TipoAvenue.Venda => "venda",
        ImportAvenue.TipoAvenue.Dividendo => "dividendo",
        ImportAvenue.TipoAvenue.Imposto => "imposto retido",
        ImportAvenue.TipoAvenue.EstornoImposto => "estorno de imposto",
        ImportAvenue.TipoAvenue.Corretagem => "corretagem",
        ImportAvenue.TipoAvenue.CambioEntrada => "câmbio R$ → US$",
        ImportAvenue.TipoAvenue.CambioSaida => "câmbio US$ → R$",
        ImportAvenue.TipoAvenue.Promocao => "bônus",
        _ => "outro",
    };
    public string Descricao => _item.Linha.Descricao;
    public string ValorFmt => _item.Linha.ValorUsd.ToString("N2", Br);
    public string Motivo => _item.Motivo;
    public bool EhImportavel => _item.Status == ImportAvenue.StatusAvenue.Importavel;

    public bool Incluir
    {
        get => _item.Incluir;
        set
        {
            if (_item.Incluir != value)
            {
                _item.Incluir = value;
                OnPropertyChanged(nameof(Incluir));
            }
        }
    }

    /// <summary>O texto que o leitor de tela anuncia numa linha.</summary>
    public string NomeAcessivel =>
        $"{DataFmt} · {TipoFmt} · {Descricao} · US$ {ValorFmt}{(EhImportavel ? "" : " · " + Motivo)}";
}

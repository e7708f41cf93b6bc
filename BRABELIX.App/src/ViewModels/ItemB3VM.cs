using CommunityToolkit.Mvvm.ComponentModel;
using BRABELIX.Import.B3;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Uma linha do revisor de Importação do B3 — uma operação (compra, venda, dividendo, JCP,
/// rendimento, compra/venda de cripto, aplicação, aluguel de ações, custódia) ou um lançamento
/// que fica de fora.
/// </summary>
public sealed class ItemB3VM : ViewModelBase
{
    private readonly ItemB3 _item;
    public ItemB3VM(ItemB3 item) => _item = item;

    /// <summary>A linha do B3 por baixo.</summary>
    public ItemB3 Item => _item;

    public string DataFmt => DataDoDominio.ParaTela(_item.Linha.DataIso);
    /// <summary>
    /// Any destination not listed here, including future ones, reads "fica de fora".
    /// </summary>
    public string DestinoFmt => _item.Linha.Destino switch
    {
        DestinoB3.Compra => "compra",
        DestinoB3.Venda => "venda",
        DestinoB3.Dividendo => "dividendo",
        DestinoB3.Jcp => "JCP",
        DestinoB3.Rendimento => "rendimento",
        DestinoB3.CriptoCompra => "compra de cripto",
        DestinoB3.CriptoVenda => "venda de cripto",
        DestinoB3.AporteAplicacao => "aporte na aplicação",
        DestinoB3.ResgateAplicacao => "resgate da aplicação",
        DestinoB3.IrAplicacao => "IR retido no resgate",
        DestinoB3.PosicaoAplicacao => "posição da aplicação",
        DestinoB3.AluguelDoador => "aluguel de ações, doador",
        DestinoB3.AluguelTomador => "aluguel de ações, tomador",
        DestinoB3.CustodiaB3 => "custódia da B3",
        _ => "fica de fora",
    };
    public string Ticker => _item.Linha.Ticker;
    /// <summary>Compra/Venda/Dividendo — de onde a linha veio, no extrato do B3.</summary>
    public string Movimentacao => _item.Linha.Movimentacao;
    /// <summary>
    /// "0.####" shows up to four decimals and drops trailing zeros, so 10.5 shows as "10,5" and 3
    /// as "3". A missing quantity shows a dash.
    /// </summary>
    public string QuantidadeFmt => _item.Linha.Quantidade?.ToString("0.####", Br) ?? "—";
    /// <summary>
    /// N2 with pt-BR formats 1234.5 as "1.234,50".
    /// </summary>
    public string PrecoFmt => _item.Linha.PrecoUnitario?.ToString("N2", Br) ?? "—";
    public string ValorFmt => _item.Linha.Valor?.ToString("N2", Br) ?? "—";
    public string Motivo => _item.Motivo;
    public bool EhImportavel => _item.Status == StatusB3.Importavel;

    /// <summary>Marcado para importar — o usuário desmarca se não quiser.</summary>
    public bool Incluir
    {
        get => _item.Incluir;
        // Writes straight through to the wrapped ItemB3, so the import reads the user's choice
        // from the item itself. The change is raised only when the value actually differs, which
        // avoids redundant notifications from the checkbox binding.
        set { if (_item.Incluir != value) { _item.Incluir = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Combines every visible column into one string. The reason is appended only for lines that
    /// cannot be imported.
    /// </summary>
    public string NomeAcessivel =>
        $"{DataFmt} · {Ticker} · {Movimentacao} · {DestinoFmt} · {QuantidadeFmt} × {PrecoFmt} = {ValorFmt}" +
        (EhImportavel ? "" : $" · {Motivo}");

    /// <summary>
    /// The culture is fixed to pt-BR, so the formatting does not follow the machine's own culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");
}

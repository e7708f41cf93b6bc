using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BRABELIX.App.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Um item da declaração, pronto para a tela: quem decide é o <see cref="DestinoDoItemDec"/>, o
/// resto é o que esse destino pede (uma quantidade, um valor em moeda estrangeira, parcelas ou
/// recebimentos). Marcar a linha ("Incluir") é o que leva o item adiante.
/// </summary>
public sealed class ItemDecVM : ViewModelBase
{
    // As moedas que uma linha aceita, na ordem do catálogo; o real ("BRL") não entra.
    public IReadOnlyList<string> MoedasDaLinha { get; } =
        CatalogoDeMoedas.Semente.Where(m => m.Iso != "BRL").Select(m => m.Iso).ToList();

    public ItemDecVM(ItemDec item) { Item = item; }

    public ItemDec Item { get; }
    public string Grupo => Item.GrupoECodigo;
    public string Rotulo => Item.Rotulo;
    public string Discriminacao => Item.Discriminacao;
    public string Dono => Item.Dono;
    /// <summary>
    /// Lines outside the import show no value, matching PodeIncluir being false.
    /// </summary>
    public string ValorFmt => Item.Destino == DestinoDoItemDec.ForaDaImportacao ? ""
        : Item.Valor.ToString("N2", Br);
    public string Situacao => Item.Situacao;
    public string Aviso => Item.Aviso ?? "";
    public bool TemAviso => !string.IsNullOrEmpty(Item.Aviso);
    public bool PodeIncluir => Item.Destino != DestinoDoItemDec.ForaDaImportacao;

    public bool Incluir
    {
        get => Item.Incluir;
        // The equality check keeps repeated bindings from raising change notifications when
        // nothing changed.
        set { if (Item.Incluir != value) { Item.Incluir = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// The pattern binds first, so this reads (RendaVariavel or Fundo or Cripto) &amp;&amp;
    /// !Controlada. A controlled line of any of the three destinations stops asking for a quantity.
    /// </summary>
    public bool PedeQuantidade => Item.Destino is DestinoDoItemDec.RendaVariavel
        or DestinoDoItemDec.Fundo or DestinoDoItemDec.Cripto && !Item.Controlada;

    public bool FicaDeFora => !PodeIncluir;

    // Os bens no exterior não controlados pedem o valor em moeda estrangeira.
    public bool PedeValorMoeda => Item.Destino == DestinoDoItemDec.Exterior && !Item.Controlada;

    // O valor em moeda estrangeira da linha; ao mudar, a linha confere se já está completa.
    public string ValorMoeda
    {
        get => Item.ValorMoeda ?? "";
        // The equality check keeps a re-entrant set from running the completeness check twice.
        set { if (Item.ValorMoeda != value) { Item.ValorMoeda = value; OnPropertyChanged(); MarcaSeCompleto(); } }
    }

    /// <summary>O câmbio que a linha assenta: o valor em reais sobre o valor em moeda. Fora da faixa
    /// plausível, o texto pede para conferir o valor antes de marcar.</summary>
    public string CambioFmt
    {
        get
        {
            if (Item.Destino is not (DestinoDoItemDec.Exterior or DestinoDoItemDec.ContaExterior)
                || !decimal.TryParse(Item.ValorMoeda, NumberStyles.Number, Br, out var valorMoeda)
                || valorMoeda <= 0) return "";
            // The rate is the BRL value divided by the foreign amount. For example, 5.250,00 /
            // 1.000,00 gives 5,2500. Amounts that are zero, negative or unparsable return ""
            // before this division, so it never divides by zero.
            var cambio = Item.Valor / valorMoeda;
            if (Item.Destino == DestinoDoItemDec.ContaExterior)
            {
                // A null account currency is shown as "dólar". Any other code except EUR and USD
                // is shown as its ISO text.
                var moeda = Item.MoedaDaConta == "EUR" ? "euro"
                    : Item.MoedaDaConta == "USD" ? "dólar" : (Item.MoedaDaConta ?? "dólar");
                return CambioPlausivel(cambio)
                    ? $"câmbio da declaração: R$ {cambio.ToString("N4", Br)} por {moeda}"
                    : $"câmbio da declaração: R$ {cambio.ToString("N4", Br)} por {moeda}; confira o saldo na moeda antes de marcar";
            }
            return CambioPlausivel(cambio)
                ? $"câmbio médio: R$ {cambio.ToString("N4", Br)} por dólar"
                : $"câmbio médio: R$ {cambio.ToString("N4", Br)} por dólar; confira o custo em dólar antes de marcar";
        }
    }
    public bool MostraCambio => PedeValorMoeda || PedeSaldoMoeda;
    // O saldo em conta no exterior pede o saldo na moeda; a conta em real não pede.
    public bool PedeSaldoMoeda => Item.Destino == DestinoDoItemDec.ContaExterior && !EmReais;
    /// <summary>A moeda da conta da linha, escolhida na tela.</summary>
    public string MoedaDaLinha
    {
        get => Item.MoedaDaConta;
        set
        {
            // A null coming from the view is ignored, so the account keeps its last currency.
            if (value is not null && Item.MoedaDaConta != value)
            {
                Item.MoedaDaConta = value;
                OnPropertyChanged(nameof(MoedaDaLinha));
                // The balance label is computed from the currency, so it is refreshed together
                // with it.
                OnPropertyChanged(nameof(RotuloDoSaldoMoeda));
            }
        }
    }
    /// <summary>Rótulo do saldo da linha, nomeado pela moeda da conta.</summary>
    public string RotuloDoSaldoMoeda => Item.MoedaDaConta switch
    {
        "EUR" => "saldo em euro",
        "USD" or null => "saldo US$",
        _ => $"saldo {Item.MoedaDaConta}",
    };

    /// <summary>
    /// Only an account held in BRL counts as in reais. A null currency does not.
    /// </summary>
    private bool EmReais => Item.MoedaDaConta == "BRL";
    public bool PedeParcelas => Item.Destino == DestinoDoItemDec.Divida;

    // Só o empréstimo concedido pergunta pelos recebimentos.
    public bool PedeRecebimentos => Item.Destino == DestinoDoItemDec.EmprestimoConcedido;

    public string InicioDosRecebimentos
    {
        get => Item.InicioDosRecebimentos ?? "";
        set { if (Item.InicioDosRecebimentos != value) { Item.InicioDosRecebimentos = value; OnPropertyChanged(); } }
    }

    public string ParcelasContratadas
    {
        get => Item.ParcelasContratadas ?? "";
        set { if (Item.ParcelasContratadas != value) { Item.ParcelasContratadas = value; OnPropertyChanged(); } }
    }

    public string ParcelasFaltantes
    {
        get => Item.ParcelasFaltantes ?? "";
        set { if (Item.ParcelasFaltantes != value) { Item.ParcelasFaltantes = value; OnPropertyChanged(); } }
    }

    public string ValorDaParcela
    {
        get => Item.ValorDaParcela ?? "";
        set { if (Item.ValorDaParcela != value) { Item.ValorDaParcela = value; OnPropertyChanged(); } }
    }

    public string Principal
    {
        get => Item.Principal ?? "";
        set { if (Item.Principal != value) { Item.Principal = value; OnPropertyChanged(); } }
    }

    // O texto da custódia na B3, quando a linha o traz.
    public string CustodiaB3Fmt => Item.CustodiaB3 ?? "";
    public bool TemCustodiaB3 => !string.IsNullOrEmpty(Item.CustodiaB3);

    // A faixa de câmbio aceita sem pedir conferência.
    static bool CambioPlausivel(decimal cambio) => cambio >= 1m && cambio <= 10m;

    // Ao informar os valores, a linha se marca sozinha quando está completa e o câmbio é plausível.
    private void MarcaSeCompleto()
    {
        // Em conta no exterior, basta o saldo na moeda com câmbio plausível.
        if (Item.Destino == DestinoDoItemDec.ContaExterior)
        {
            OnPropertyChanged(nameof(CambioFmt));
            // A foreign account only needs a positive balance in the currency and a plausible
            // rate. This step only ever sets Incluir to true; it never unmarks the line.
            if (decimal.TryParse(Item.ValorMoeda, NumberStyles.Number, Br, out var moedaConta) && moedaConta > 0
                && !Incluir && CambioPlausivel(Item.Valor / moedaConta)) Incluir = true;
            return;
        }
        if (Item.Destino != DestinoDoItemDec.Exterior) return;
        // CambioFmt is raised before the early exits below would skip it, so the rate text tracks
        // every edit of the quantity or foreign amount.
        OnPropertyChanged(nameof(CambioFmt));
        var compra = decimal.TryParse(Item.Quantidade, NumberStyles.Number, Br, out var q) && q > 0;
        var venda = decimal.TryParse(Item.ValorMoeda, NumberStyles.Number, Br, out var m) && m > 0;
        // A foreign asset needs a positive quantity. With no usable foreign amount, the line is
        // marked anyway. With a foreign amount, the rate must also be plausible. For example,
        // 5.000,00 / 100 = 50 does not mark the line.
        if (compra && !Incluir && (!venda || CambioPlausivel(Item.Valor / m))) Incluir = true;
    }

    // Toda linha com destino mostra o bloco do dono.
    public bool MostraDono => Item.Destino != DestinoDoItemDec.ForaDaImportacao;
    public bool PerguntaEmpresa => Item.PerguntaEmpresa;

    // O cadastro da empresa a partir da linha.
    public bool CriarEmpresa
    {
        get => Item.CriarEmpresa;
        set { if (Item.CriarEmpresa != value) { Item.CriarEmpresa = value; OnPropertyChanged(); } }
    }

    public string NomeDaEmpresa
    {
        get => Item.NomeDaEmpresa ?? "";
        set { if (Item.NomeDaEmpresa != value) { Item.NomeDaEmpresa = value; OnPropertyChanged(); } }
    }
    public bool PerguntaEmprestimoDeDinheiro => Item.PerguntaEmprestimoDeDinheiro;
    public bool EmprestimoDeDinheiro
    {
        get => Item.EmprestimoDeDinheiro;
        set { if (Item.EmprestimoDeDinheiro != value) { Item.EmprestimoDeDinheiro = value; OnPropertyChanged(); } }
    }

    // Bem no exterior controlado: a linha deixa de pedir quantidade e valor em moeda.
    public bool PerguntaControlada => Item.PerguntaControlada;
    public bool Controlada
    {
        get => Item.Controlada;
        set
        {
            if (Item.Controlada == value) return;
            Item.Controlada = value;
            OnPropertyChanged();
            // These flags read Controlada but have no setter of their own, so the view is told
            // they changed here.
            OnPropertyChanged(nameof(PedeQuantidade));
            OnPropertyChanged(nameof(PedeValorMoeda));
            OnPropertyChanged(nameof(MostraCambio));
            // Marcar como controlada também marca a linha.
            if (value && !Incluir) Incluir = true;
        }
    }
    public string Quantidade
    {
        get => Item.Quantidade ?? "";
        set { if (Item.Quantidade != value) { Item.Quantidade = value; OnPropertyChanged(); MarcaSeCompleto(); } }
    }

    // Para o leitor de tela, a linha inteira numa frase, com o aviso ao fim.
    public string NomeAcessivel =>
        $"{Grupo} · {Rotulo} · {Discriminacao} · {ValorFmt} · de {Dono} · {Situacao}"
        + (TemAviso ? " · " + Aviso : "");

    /// <summary>
    /// All parsing and formatting use pt-BR, so a value such as "1.234,56" is read as one thousand
    /// two hundred thirty-four and 56 cents.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");
}

/// <summary>Um aviso da resposta das perguntas, e o cadastro correspondente a ele. Quando há cadastro,
/// a tela mostra o botão de abrir onde o aviso manda revisar; quando não há, o aviso é o item inteiro.</summary>
public sealed class ItemDeForaVM
{
    /// <summary>
    /// A missing button label becomes "", so the accessible name still starts with ": ".
    /// </summary>
    public ItemDeForaVM(string texto, string? rota, string? rotuloDoBotao)
        { Texto = texto; Rota = rota; RotuloDoBotao = rotuloDoBotao ?? ""; }

    public string Texto { get; }
    public string? Rota { get; }
    public string RotuloDoBotao { get; }
    /// <summary>
    /// The open button depends only on having a route, not on the label.
    /// </summary>
    public bool TemDestino => Rota is not null;
    public string NomeAcessivelDoBotao => RotuloDoBotao + ": " + Texto;
}

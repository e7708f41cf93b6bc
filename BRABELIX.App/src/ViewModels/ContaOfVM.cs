using CommunityToolkit.Mvvm.ComponentModel;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Uma conta (ou cartão) como a instituição mandou pelo Open Finance: o id do provedor, o nome,
/// o tipo, o número, o saldo e o que ela informa à parte dele.
/// </summary>
public sealed class ContaOfVM : ObservableObject
{
    private string _situacao = "";

    public ContaOfVM(string id, string name, string type, string subtype, string? agenciaNumero,
        decimal? balance, string? transferNumber, int? diaFatura, int? diaVencimento)
    {
        Id = id;
        Nome = name;
        Tipo = type;
        Subtipo = subtype;
        Numero = agenciaNumero;
        Saldo = balance;
        Transferencia = transferNumber;
        DiaFatura = diaFatura;
        DiaVencimento = diaVencimento;
    }

    /// <summary>O id da conta no provedor.</summary>
    public string Id { get; }
    public string Nome { get; }
    /// <summary>BANK ou CREDIT.</summary>
    public string Tipo { get; }
    /// <summary>CHECKING_ACCOUNT, SAVINGS_ACCOUNT ou CREDIT_CARD.</summary>
    public string Subtipo { get; }
    public string? Numero { get; }
    /// <summary>O saldo que a instituição informa (no cartão, o que se deve).</summary>
    public decimal? Saldo { get; }
    /// <summary>banco/agência/conta, como a instituição dá para transferências.</summary>
    public string? Transferencia { get; }
    /// <summary>O dia do fechamento da fatura, quando a instituição diz.</summary>
    public int? DiaFatura { get; }
    /// <summary>O dia do vencimento da fatura, quando a instituição diz.</summary>
    public int? DiaVencimento { get; }

    public decimal? Limite { get; init; }
    public decimal? LimiteDisponivel { get; init; }
    public IReadOnlyList<SaldoReservado> Reservados { get; init; } = [];
    /// <summary>A instituição mandou a lista das reservas (mesmo vazia).</summary>
    public bool ReservadosInformados { get; init; }
    public decimal? AplicadoAutomaticamente { get; init; }
    public decimal? SaldoComBloqueado { get; init; }
    public decimal? ChequeEspecialContratado { get; init; }
    public decimal? ChequeEspecialUsado { get; init; }
    public decimal? CreditoEmergencial { get; init; }
    /// <summary>O CPF ou CNPJ do titular, só os dígitos.</summary>
    public string? Documento { get; init; }
    public string? Titular { get; init; }
    public string Moeda { get; init; } = "BRL";

    public bool EhCartao => string.Equals(Tipo, "CREDIT", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(Subtipo, "CREDIT_CARD", StringComparison.OrdinalIgnoreCase);

    /// <summary>O nome com o final do número: «Conta Corrente · 12345-6», «Cartão · final 1234».</summary>
    public string Rotulo
    {
        get
        {
            var n = (Numero ?? "").Trim();
            if (n.Length == 0) return Nome;
            return EhCartao ? $"{Nome} · final {n[^Math.Min(4, n.Length)..]}" : $"{Nome} · {n}";
        }
    }

    /// <summary>Em que conta do BRABELIX ela entra e quando foi a última importação.</summary>
    public string Situacao { get => _situacao; set => SetProperty(ref _situacao, value ?? ""); }

    /// <summary>Que número a instituição deu como saldo do cartão; fora do cartão, nenhuma leitura.</summary>
    public LeituraDoSaldoDoCartao LeituraDoSaldo => EhCartao && Saldo is { } s
        ? ConciliacaoDoOpenFinance.LerSaldoDoCartao(s, Limite, LimiteDisponivel)
        : LeituraDoSaldoDoCartao.NaoInformada;

    /// <summary>O que a instituição informa fora do saldo (aplicação automática, bloqueado), em uma
    /// frase; vazio quando nada.</summary>
    public string AlemDoSaldo()
    {
        var partes = new List<string>();
        if (AplicadoAutomaticamente is { } auto && auto > 0)
            partes.Add(OpenFinanceViewModel.ValorNaMoeda(auto, Moeda) + " aplicados automaticamente");
        if (SaldoComBloqueado is { } comBloqueado && Saldo is { } saldo && comBloqueado != saldo)
            partes.Add("saldo com o bloqueado " + OpenFinanceViewModel.ValorNaMoeda(comBloqueado, Moeda));
        return partes.Count == 0 ? "" : "A instituição informa também: " + string.Join("; ", partes) + ".";
    }

    public override string ToString() => Rotulo;
}

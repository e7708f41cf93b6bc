namespace BRABELIX.App.ViewModels;

using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

/// <summary>
/// Escolher a conta para o extrato (v287) ou o cartão para a fatura (v295).
/// O extrato e a fatura sempre são de UMA coisa; a abertura saía por acaso:
/// o primeiro cartão ou a primeira conta do cadastro.
/// </summary>
public sealed class EscolherContaViewModel : ViewModelBase
{
    private readonly Action<string> _abrir;

    /// <summary>soCartoes = fatura (lista as CONTAS de tipo cartao); false = extrato
    /// (as de qualquer outro tipo). O destino aberto é sempre conta:.</summary>
    public EscolherContaViewModel(SqliteConnection conn, bool soCartoes, Action<string> abrir,
        string? hojeIso = null)
    {
        _abrir = abrir;
        SoCartoes = soCartoes;
        Dictionary<long, string?> nomes;
        try
        {
            nomes = conn.Query<(long Id, string? Pessoa)>(
                    "SELECT c.id AS Id, p.nome AS Pessoa FROM conta c LEFT JOIN pessoa p ON p.id = c.pessoa_id")
                .ToDictionary(x => x.Id, x => x.Pessoa);
        }
        catch (SqliteException)
        {
            // If the owner query throws a SqliteException, the list is still built, just without
            // owner names in the subtitle.
            nomes = new Dictionary<long, string?>();
        }
        // A fixed hojeIso pins the balance date; it must stay in yyyy-MM-dd form.
        var hoje = hojeIso ?? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // inativa fora de qualquer lista
        foreach (var s in new ExtratoService(conn).SaldosPorContaDeHoje(hoje))
        {
            var c = s.Conta;
            // Inactive accounts never show. A card is listed only in the invoice picker and any
            // other type only in the statement picker, so each account lands in exactly one list.
            if (!c.Ativa || (c.Tipo == "cartao") != soCartoes) continue;
            // The parts that come out empty, such as no owner or no institution, are dropped so
            // the subtitle has no stray separators, e.g. "poupança · Ana" when there is no
            // institution.
            var sub = string.Join(" · ", new[] {
                Tipo(c.Tipo), nomes.TryGetValue(c.Id, out var p) ? p : null, c.Instituicao,
            }.Where(x => !string.IsNullOrWhiteSpace(x)));
            // em CONTA o número é SEM o real na frente: a frase já o põe (v285)
            var saldo = c.Moeda == "BRL"
                ? DinheiroNaTela.ReaisNaFrase(s.Saldo)
                : DinheiroNaTela.Numero(s.Saldo) + " " + c.Moeda;
            Contas.Add(new ContaParaEscolher(c.Id, c.Nome, sub, saldo, c.Tipo == "cartao"));
        }
        AbrirCommand = new RelayCommand<ContaParaEscolher?>(x =>
        {
            // Both modes open the same conta:{Id} route; a null selection does nothing.
            if (x is not null) _abrir($"conta:{x.Id}");
        });
    }

    /// <summary>true = fatura; false = extrato.</summary>
    public bool SoCartoes { get; }

    public string Titulo => SoCartoes ? "Cartão de crédito: escolha o cartão" : "Extrato: escolha a conta";

    public string Explicacao => SoCartoes
        ? "A fatura é sempre de um cartão. Escolha qual abrir; depois, troque pela lista ao lado."
        : "O extrato é sempre de uma conta. Escolha qual abrir; depois, troque pela lista ao lado.";

    public List<ContaParaEscolher> Contas { get; } = new();
    /// <summary>
    /// Vazio is read once, but the list is filled only in the constructor, so it stays accurate.
    /// </summary>
    public bool Vazio => Contas.Count == 0;

    public string MensagemVazio => SoCartoes
        ? "Nenhum cartão de crédito ainda. Crie em Cadastros › Contas, com o tipo cartão de crédito."
        : "Nenhuma conta ainda. Crie em Cadastros › Contas.";

    public RelayCommand<ContaParaEscolher?> AbrirCommand { get; }

    /// <summary>
    /// Unknown type codes fall back to "outra" rather than failing.
    /// </summary>
    private static string Tipo(string t) => t switch
    {
        "corrente" => "conta corrente",
        "poupanca" => "poupança",
        "cartao" => "cartão de crédito",
        "corretora" => "corretora",
        "investimento" => "investimento",
        "exterior" => "exterior",
        "dinheiro" => "dinheiro",
        _ => "outra",
    };
}

using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Um investimento como a instituição mandou: o título, o saldo de hoje e o veredito da carteira
/// (o que dá para fazer com ele no BRABELIX).
/// </summary>
public sealed class InvestimentoOfVM : ObservableObject
{
    private string _situacao = "";
    private bool _podeRegistrar, _podeAtualizar, _pedeMovimentos;
    private long? _alvoId, _candidataDec;

    public InvestimentoOfVM(string id, string nome, string tipo, string? subtipo, decimal? saldo,
        decimal? quantidade, string? data, string? vencimento, JsonElement json)
    {
        Id = id;
        Nome = nome;
        Tipo = tipo;
        Subtipo = subtipo;
        Saldo = saldo;
        Quantidade = quantidade;
        Data = data;
        Vencimento = vencimento;
        Json = json;
    }

    /// <summary>O id do título no provedor.</summary>
    public string Id { get; }
    public string Nome { get; }
    /// <summary>FIXED_INCOME, MUTUAL_FUND, EQUITY, ETF, SECURITY…</summary>
    public string Tipo { get; }
    public string? Subtipo { get; }
    public decimal? Saldo { get; }
    public decimal? Quantidade { get; }
    /// <summary>A data da posição (aaaa-mm-dd…).</summary>
    public string? Data { get; }
    public string? Vencimento { get; }
    /// <summary>O título inteiro, como veio.</summary>
    public JsonElement Json { get; }

    public string Moeda => CarteiraDoOpenFinance.MoedaDe(Json);
    public bool EhRendaVariavel => CarteiraDoOpenFinance.EhRendaVariavel(Json);

    /// <summary>O tipo em palavras («renda fixa», «fundo», «ações»…); vazio quando a instituição não diz.</summary>
    public string TipoLegivel => (Subtipo ?? Tipo).ToUpperInvariant() switch
    {
        "" => "",
        "FIXED_INCOME" => "renda fixa",
        "MUTUAL_FUND" => "fundo",
        "EQUITY" => "ações",
        "ETF" => "ETF",
        "SECURITY" => "previdência",
        "CDB" => "CDB",
        "LCI" => "LCI",
        "LCA" => "LCA",
        "TREASURY" => "Tesouro Direto",
        "COE" => "COE",
        var t => t.ToLowerInvariant().Replace('_', ' '),
    };

    /// <summary>O nome ou, sem ele, o tipo.</summary>
    public string NomeOuTipo => !string.IsNullOrWhiteSpace(Nome) && Nome != "investimento" ? Nome
        : TipoLegivel.Length > 0 ? TipoLegivel : "investimento";

    /// <summary>O veredito da carteira, em uma frase.</summary>
    public string Situacao { get => _situacao; set => SetProperty(ref _situacao, value ?? ""); }
    public bool PodeRegistrar { get => _podeRegistrar; set => SetProperty(ref _podeRegistrar, value); }
    public bool PodeAtualizar { get => _podeAtualizar; set => SetProperty(ref _podeAtualizar, value); }
    public bool PedeMovimentos { get => _pedeMovimentos; set => SetProperty(ref _pedeMovimentos, value); }
    /// <summary>A aplicação do BRABELIX em que o título já entra.</summary>
    public long? AlvoId { get => _alvoId; set => SetProperty(ref _alvoId, value); }
    /// <summary>A aplicação da declaração que parece ser este título.</summary>
    public long? CandidataDec { get => _candidataDec; set => SetProperty(ref _candidataDec, value); }
    /// <summary>As aplicações da declaração que podem ser este título, com o total de 31/12.</summary>
    public IReadOnlyList<(long Id, string Nome, decimal Total)> DeclaracoesPossiveis { get; set; } = [];

    public override string ToString() => NomeOuTipo;
}

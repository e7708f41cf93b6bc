using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BRABELIX.App.ViewModels;

/// <summary>Um empréstimo ou financiamento como a instituição mandou, com o veredito da carteira.</summary>
public sealed class EmprestimoOfVM : ObservableObject
{
    private string _situacao = "";
    private bool _podeCriar, _podeAceitar, _pedeTaxa;
    private string _taxaDigitada = "";

    public EmprestimoOfVM(string id, string rotulo, JsonElement json)
    {
        Id = id;
        Rotulo = rotulo;
        Json = json;
    }

    public string Id { get; }
    public string Rotulo { get; }
    public JsonElement Json { get; }

    public string Situacao { get => _situacao; set => SetProperty(ref _situacao, value ?? ""); }
    /// <summary>Dá para criar o espelho local (o financiamento com o cronograma).</summary>
    public bool PodeCriar { get => _podeCriar; set => SetProperty(ref _podeCriar, value); }
    /// <summary>Dá para aceitar o saldo devedor que a instituição informa.</summary>
    public bool PodeAceitar { get => _podeAceitar; set => SetProperty(ref _podeAceitar, value); }
    /// <summary>O contrato não diz a taxa: a pessoa digita.</summary>
    public bool PedeTaxa { get => _pedeTaxa; set => SetProperty(ref _pedeTaxa, value); }
    /// <summary>A taxa mensal digitada (% ao mês).</summary>
    public string TaxaDigitada { get => _taxaDigitada; set => SetProperty(ref _taxaDigitada, value ?? ""); }

    public override string ToString() => Rotulo;
}

using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BRABELIX.App.ViewModels;

/// <summary>Um destino possível de uma conta encontrada: uma conta do BRABELIX, criar uma nova ou
/// não trazer.</summary>
public sealed record DestinoEncontrado(string Rotulo, long? ContaId, bool Criar = false, bool Ignorar = false)
{
    /// <summary>Um destino desabilitado aparece, mas não pode ser escolhido.</summary>
    public bool Habilitada { get; init; } = true;
    public string? Nota { get; init; }
    /// <summary>«Não trazer»: a conta fica de fora (e lembrada).</summary>
    public bool NaoTrazer => Ignorar;
    public override string ToString() => Rotulo;
}

/// <summary>Uma pessoa (ou empresa) ativa, para dizer de quem é a conta.</summary>
public sealed record PessoaEncontrada(long Id, string Nome)
{
    public override string ToString() => Nome;
}

/// <summary>
/// Uma conta que a instituição mandou e que ainda não tem destino no BRABELIX: a linha da tabela das
/// encontradas, com as opções, a escolha, de quem é e, para a conta nova, o nome e os dias da fatura.
/// </summary>
public sealed class ContaEncontradaVM : ObservableObject
{
    private DestinoEncontrado? _escolha;
    private PessoaEncontrada? _pessoa;
    private bool _oculta;
    private string? _secao;
    private string _nomeNovo;
    private string _diaFechamento;
    private string _diaVencimento;
    private string _nomeDaEmpresa = "";
    private string? _cnpjSemEmpresa;
    private OpenFinanceViewModel.MesmaContaAchada? _mesma;
    private RelayCommand? _cmdConfirmarMesma, _cmdRecusarMesma;
    private readonly List<PessoaEncontrada> _pessoas;
    private readonly DestinoEncontrado? _sugerida;

    public ContaEncontradaVM(LinhaDoPainelVM linha, ContaOfVM conta, string instituicao,
        IReadOnlyList<DestinoEncontrado> destinos, IReadOnlyList<PessoaEncontrada> pessoas,
        PessoaEncontrada? pessoa, DestinoEncontrado? sugerida)
    {
        Linha = linha;
        Conta = conta;
        Sugerido = instituicao
            + (conta.EhCartao && conta.Numero is { Length: > 0 } n ? " final " + n[^Math.Min(4, n.Length)..] : "");
        _nomeNovo = Sugerido;
        Destinos = destinos;
        _pessoas = pessoas.ToList();
        _pessoa = pessoa;
        _sugerida = sugerida;
        // Without a suggested account the table starts on creating a new one; the person can change it.
        _escolha = sugerida ?? destinos.FirstOrDefault(d => d.Criar);
        _diaFechamento = conta.DiaFatura?.ToString(CultureInfo.InvariantCulture) ?? "";
        _diaVencimento = conta.DiaVencimento?.ToString(CultureInfo.InvariantCulture) ?? "";
    }

    public LinhaDoPainelVM Linha { get; set; }
    public ContaOfVM Conta { get; set; }

    public string Rotulo => Conta.Rotulo;
    public string Moeda => Conta.Moeda;
    public bool EhCartao => Conta.EhCartao;
    public string SaldoTexto => Conta.Saldo is { } s ? OpenFinanceViewModel.ValorNaMoeda(s, Conta.Moeda) : "saldo não informado";

    /// <summary>O nome que a conta nova ganha quando a pessoa não escreve outro.</summary>
    public string Sugerido { get; }
    public IReadOnlyList<DestinoEncontrado> Destinos { get; }
    public IReadOnlyList<PessoaEncontrada> Pessoas => _pessoas;

    /// <summary>Por que a conta de partida foi sugerida; nenhuma razão quando não houve sugestão.</summary>
    public string? PorQueSugerida { get; init; }

    /// <summary>O destino escolhido; um destino desabilitado não é aceito.</summary>
    public DestinoEncontrado? Escolha
    {
        get => _escolha;
        set
        {
            if (value is not null && !value.Habilitada) { OnPropertyChanged(nameof(Escolha)); return; }
            if (!SetProperty(ref _escolha, value)) return;
            foreach (var p in new[] { nameof(CriandoNova), nameof(PedeTitular), nameof(Nota) })
                OnPropertyChanged(p);
        }
    }

    public bool CriandoNova => _escolha is { Criar: true };
    public bool PedeTitular => CriandoNova && _pessoas.Count > 0;
    /// <summary>A razão da sugestão enquanto a escolha é a sugerida; senão, a nota do destino.</summary>
    public string Nota => _escolha is not null && _escolha == _sugerida && PorQueSugerida is { Length: > 0 } porque
        ? "Sugerida: " + porque
        : _escolha?.Nota ?? "";

    public PessoaEncontrada? PessoaEscolhida { get => _pessoa; set => SetProperty(ref _pessoa, value); }

    public string NomeNovo { get => _nomeNovo; set => SetProperty(ref _nomeNovo, value ?? ""); }
    public string DiaFechamento { get => _diaFechamento; set => SetProperty(ref _diaFechamento, value ?? ""); }
    public string DiaVencimento { get => _diaVencimento; set => SetProperty(ref _diaVencimento, value ?? ""); }
    /// <summary>O dia digitado, quando é um dia de 1 a 31.</summary>
    public int? DiaFechamentoValido => Dia(_diaFechamento);
    public int? DiaVencimentoValido => Dia(_diaVencimento);

    private static int? Dia(string texto) =>
        int.TryParse(texto.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) && d is >= 1 and <= 31 ? d : null;

    /// <summary>A instituição diz que o titular é uma empresa (CNPJ) que ainda não está em Pessoas.</summary>
    public string? CnpjSemEmpresa
    {
        get => _cnpjSemEmpresa;
        set { if (SetProperty(ref _cnpjSemEmpresa, value)) OnPropertyChanged(nameof(PedeEmpresa)); }
    }
    public bool PedeEmpresa => _cnpjSemEmpresa is not null;
    /// <summary>O nome da empresa que será criada.</summary>
    public string NomeDaEmpresa { get => _nomeDaEmpresa; set => SetProperty(ref _nomeDaEmpresa, value ?? ""); }

    /// <summary>A empresa foi criada em Pessoas: passa a ser a escolha desta conta.</summary>
    public void EmpresaCriada(PessoaEncontrada empresa)
    {
        if (!_pessoas.Contains(empresa)) _pessoas.Add(empresa);
        OnPropertyChanged(nameof(Pessoas));
        PessoaEscolhida = empresa;
        CnpjSemEmpresa = null;
    }

    public bool Oculta
    {
        get => _oculta;
        set { if (SetProperty(ref _oculta, value)) OnPropertyChanged(nameof(Visivel)); }
    }
    public bool Visivel => !_oculta;

    /// <summary>A seção da tabela que começa nesta linha, quando começa uma.</summary>
    public string? SecaoNaTabela
    {
        get => _secao;
        set { if (SetProperty(ref _secao, value)) OnPropertyChanged(nameof(TemSecaoNaTabela)); }
    }
    public bool TemSecaoNaTabela => _secao is not null;

    /// <summary>Pergunta se esta conta é a que já está no BRABELIX; sem conta achada, não pergunta.</summary>
    public void PerguntarSeEAMesma(OpenFinanceViewModel.MesmaContaAchada? achada)
    {
        _mesma = achada;
        OnPropertyChanged(nameof(TemPerguntaDaMesmaConta));
        OnPropertyChanged(nameof(PerguntaDaMesmaConta));
    }

    public bool TemPerguntaDaMesmaConta => _mesma is not null;
    public string PerguntaDaMesmaConta => _mesma is { } m
        ? $"{m.Porque}{(m.DeQuem is { Length: > 0 } q ? " (de " + q + ")" : "")}. É a mesma conta?"
        : "";

    /// <summary>«Sim, ligar»: a conta entra na que já existe.</summary>
    public RelayCommand ConfirmarMesmaCommand => _cmdConfirmarMesma ??= new RelayCommand(() =>
    {
        if (_mesma is not { } m) return;
        Escolha = Destinos.FirstOrDefault(d => d.ContaId == m.ContaId && d.Habilitada)
                  ?? new DestinoEncontrado($"«{m.Nome}»", m.ContaId);
        PerguntarSeEAMesma(null);
    });

    /// <summary>«Não, criar outra»: a pergunta sai e a conta nasce nova.</summary>
    public RelayCommand RecusarMesmaCommand => _cmdRecusarMesma ??= new RelayCommand(() =>
    {
        if (_mesma is null) return;
        if (_escolha is { ContaId: { } id } && id == _mesma.ContaId)
            Escolha = Destinos.FirstOrDefault(d => d.Criar);
        PerguntarSeEAMesma(null);
    });

    public override string ToString() => Rotulo;
}

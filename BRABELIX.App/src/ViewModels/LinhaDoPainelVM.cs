using CommunityToolkit.Mvvm.ComponentModel;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Uma linha do painel de uma conexão: uma conta, um investimento ou um empréstimo que a
/// instituição mandou, com a ação que cabe a ela, para onde ela vai e o retorno do último gesto.
/// </summary>
public sealed class LinhaDoPainelVM : ObservableObject
{
    private string? _acao;
    private string _ligadoA = "";
    private bool _ignorada;
    private bool _podeIgnorar;
    private bool _emDetalhe;
    private bool _naTabela;
    private string _retorno = "";
    private string _andamento = "";

    public LinhaDoPainelVM(ConexaoOfVM conexao, string chave, string item,
        ContaOfVM? conta = null, InvestimentoOfVM? investimento = null, EmprestimoOfVM? emprestimo = null)
    {
        Conexao = conexao;
        Chave = chave;
        Item = item;
        Conta = conta;
        Investimento = investimento;
        Emprestimo = emprestimo;
    }

    public ConexaoOfVM Conexao { get; }

    /// <summary>A chave da linha: a da escolha lembrada, nas contas; o tipo e o id, nos outros.</summary>
    public string Chave { get; }

    /// <summary>O nome da linha como a tela mostra («Conta Corrente · final 1234»).</summary>
    public string Item { get; private set; }

    public ContaOfVM? Conta { get; }
    public InvestimentoOfVM? Investimento { get; }
    public EmprestimoOfVM? Emprestimo { get; }

    /// <summary>O gesto que cabe à linha agora (uma das ações do painel), ou nenhum.</summary>
    public string? Acao
    {
        get => _acao;
        set { if (SetProperty(ref _acao, value)) OnPropertyChanged(nameof(TemAcao)); }
    }
    public bool TemAcao => _acao is { Length: > 0 };

    /// <summary>Para onde a linha vai no BRABELIX, em uma frase.</summary>
    public string LigadoA { get => _ligadoA; set => SetProperty(ref _ligadoA, value ?? ""); }

    /// <summary>A linha não é desta pessoa: fica escondida até a pessoa pedir.</summary>
    public bool Ignorada
    {
        get => _ignorada;
        set { if (SetProperty(ref _ignorada, value)) NotificarVisivel(); }
    }

    public bool PodeIgnorar { get => _podeIgnorar; set => SetProperty(ref _podeIgnorar, value); }

    /// <summary>A linha está aberta no detalhe.</summary>
    public bool EmDetalhe { get => _emDetalhe; set => SetProperty(ref _emDetalhe, value); }

    /// <summary>A linha está na tabela das encontradas: a tabela fala por ela.</summary>
    public bool NaTabela
    {
        get => _naTabela;
        set { if (SetProperty(ref _naTabela, value)) NotificarVisivel(); }
    }

    /// <summary>O que o último gesto nesta linha deu.</summary>
    public string Retorno
    {
        get => _retorno;
        set { if (SetProperty(ref _retorno, value ?? "")) OnPropertyChanged(nameof(TemRetorno)); }
    }
    public bool TemRetorno => _retorno.Length > 0;

    /// <summary>O gesto em curso nesta linha; vazio quando nenhum.</summary>
    public string Andamento
    {
        get => _andamento;
        set
        {
            if (!SetProperty(ref _andamento, value ?? "")) return;
            OnPropertyChanged(nameof(TemAndamento));
            OnPropertyChanged(nameof(Ocupada));
        }
    }
    public bool TemAndamento => _andamento.Length > 0;
    public bool Ocupada => TemAndamento;

    /// <summary>Mostrada: fora da tabela e, ignorada, só quando a conexão mostra as ignoradas.</summary>
    public bool Visivel => !_naTabela && (!_ignorada || Conexao.MostrarIgnoradas);

    public void NotificarVisivel() => OnPropertyChanged(nameof(Visivel));

    /// <summary>Acrescenta ao nome o que separa esta linha de outra igual da mesma conexão.</summary>
    public void Distinguir(string sufixo)
    {
        Item += sufixo;
        OnPropertyChanged(nameof(Item));
    }
}

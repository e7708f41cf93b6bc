using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Provider;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// «Trocar senha…»: a base já protegida passa a abrir com outra senha. Prova a senha atual abrindo a
/// base, exige a nova redigitada e a ciência de que a nova passa a ser a única chave; a troca em si é
/// a da Sessão (a base é reaberta com a nova).
/// </summary>
public sealed class TrocarSenhaViewModel : ViewModelBase
{
    /// <summary>O aviso exibido junto ao formulário, palavra por palavra.</summary>
    public const string AvisoVerbatim =
        "ATENÇÃO: a nova senha passa a ser a ÚNICA chave dos seus dados. NÃO há recuperação: se você "
        + "perdê-la, seus dados ficam irrecuperáveis. A senha antiga deixa de abrir a base.";

    private readonly SqlCipherProvider _provider;
    private readonly SessaoBanco _sessao;
    private string _senhaAtual = "";
    private string _novaSenha = "";
    private string _redigitacao = "";
    private bool _ciencia;
    private string _resultado = "";
    private RelayCommand? _cmdTrocarCommand;

    public TrocarSenhaViewModel(SqlCipherProvider provider, SessaoBanco sessao)
    {
        _provider = provider;
        _sessao = sessao;
        // Each database change clears the form, so a typed password never carries over.
        _sessao.Mudou += Limpar;
    }

    /// <summary>Zera o formulário e o resultado.</summary>
    public void Limpar()
    {
        _senhaAtual = _novaSenha = _redigitacao = "";
        _ciencia = false;
        foreach (var p in new[] { nameof(SenhaAtual), nameof(NovaSenha), nameof(Redigitacao), nameof(CienciaMarcada) })
            OnPropertyChanged(p);
        Resultado = "";
        Revalidar();
    }

    /// <summary>A senha com que a base abre hoje.</summary>
    public string SenhaAtual { get => _senhaAtual; set { SetProperty(ref _senhaAtual, value); Revalidar(); } }

    /// <summary>A senha nova.</summary>
    public string NovaSenha { get => _novaSenha; set { SetProperty(ref _novaSenha, value); Revalidar(); } }

    /// <summary>A redigitação da senha nova.</summary>
    public string Redigitacao { get => _redigitacao; set { SetProperty(ref _redigitacao, value); Revalidar(); } }

    /// <summary>«Entendo que a nova senha é a única chave dos meus dados.»</summary>
    public bool CienciaMarcada { get => _ciencia; set { SetProperty(ref _ciencia, value); Revalidar(); } }

    /// <summary>Texto do aviso exibido na tela.</summary>
    public string Aviso => AvisoVerbatim;

    /// <summary>Há base aberta e ela não consta como sem senha.</summary>
    public bool BaseProtegida => _sessao.CaminhoAtual is { } caminho && SqlCipherProvider.EstaProtegido(caminho) is not false;

    /// <summary>O botão ligado: base protegida, senha atual, nova redigitada e diferente da atual, ciência.</summary>
    public bool PodeTrocar => Motivo is null;

    /// <summary>O que falta para o botão ligar, na ordem em que o formulário se preenche; null quando pode.</summary>
    public string? Motivo
    {
        get
        {
            if (!BaseProtegida)
                return "Esta base não tem senha própria — não há o que trocar. Para protegê-la, use «Definir senha…».";
            if (_senhaAtual.Length == 0) return "Digite a senha atual.";
            if (_novaSenha.Length == 0) return "Digite a senha nova.";
            if (_novaSenha != _redigitacao) return "As senhas novas não coincidem.";
            if (_novaSenha == _senhaAtual) return "A senha nova é igual à atual.";
            if (!CienciaMarcada) return "Marque a ciência de que a nova senha é a única chave para continuar.";
            return null;
        }
    }

    /// <summary>Resultado da última ação (vazio até a primeira tentativa).</summary>
    public string Resultado { get => _resultado; private set => SetProperty(ref _resultado, value); }

    /// <summary>Mensagem de erro da última troca, null em sucesso.</summary>
    public string? Erro { get; private set; }

    public RelayCommand TrocarCommand => _cmdTrocarCommand ??= new RelayCommand(() =>
    {
        try
        {
            Resultado = Trocar() ? "Senha trocada — a base agora abre com a senha nova." : Erro ?? "Não foi possível trocar.";
        }
        catch (Exception ex)
        {
            Resultado = _sessao.VozDaFalhaDaSenha(ex, "A senha não foi trocada", "A base continua com a senha atual.");
        }
    });

    /// <summary>
    /// Prova a senha atual abrindo a base e pede a troca à Sessão; true em sucesso, false quando não
    /// pode (o motivo fica em <see cref="Erro"/>).
    /// </summary>
    public bool Trocar()
    {
        Erro = null;
        if (Motivo is { } motivo) { Erro = motivo; return false; }
        var caminho = _sessao.CaminhoAtual ?? throw new InvalidOperationException("Nenhuma base aberta.");
        try
        {
            _provider.Close(_provider.Open(caminho, _senhaAtual));
        }
        catch (InvalidPasswordException)
        {
            Erro = "Senha atual incorreta.";
            return false;
        }
        _sessao.TrocarSenha(_senhaAtual, _novaSenha);
        return true;
    }

    private void Revalidar()
    {
        OnPropertyChanged(nameof(BaseProtegida));
        OnPropertyChanged(nameof(PodeTrocar));
        OnPropertyChanged(nameof(Motivo));
    }
}

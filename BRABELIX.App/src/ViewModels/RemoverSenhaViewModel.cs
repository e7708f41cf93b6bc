using System;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.Data.Provider;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>Card «Remover senha…»: a contrapartida da <c>SenhaViewModel</c> — retira a proteção por
/// senha da base aberta. Exige a senha atual correta <em>e</em> a marca «Entendi que…» com o aviso
/// <c>AvisoVerbatim</c>.</summary>
public sealed class RemoverSenhaViewModel : ViewModelBase
{
    /// <summary>Texto do aviso da remoção, exibido exatamente como está.</summary>
    public const string AvisoVerbatim =
        "ATENÇÃO: ao remover a senha, sua base ficará SEM proteção própria — protegida apenas pela sua "
        + "conta do Windows. Qualquer pessoa com acesso a este computador poderá abrir seus dados sem pedir senha.";

    private readonly SqlCipherProvider _provider;
    private readonly SessaoBanco _sessao;
    private bool _ciencia;

    public RemoverSenhaViewModel(SqlCipherProvider provider, SessaoBanco sessao)
    {
        _provider = provider;
        _sessao = sessao;
        // Clearing on every session change keeps a typed password from carrying over to another
        // database.
        _sessao.Mudou += this.Limpar;
    }

    /// <summary>Zera o estado ao fechar o drawer ou trocar de base — a senha digitada morre aqui.</summary>
    public void Limpar()
    {
        SenhaAtual = "";
        CienciaMarcada = false;
        Resultado = "";
        OnPropertyChanged(nameof(BaseProtegida));
        Revalidar();
    }

    private string _senhaAtual = "";

    /// <summary>A senha atual da base.</summary>
    public string SenhaAtual
    {
        get => _senhaAtual;
        // Revalidar runs even when the value did not change. Always re-raising PodeRemover and
        // Motivo is harmless and keeps the button state current.
        set { SetProperty(ref _senhaAtual, value); this.Revalidar(); }
    }

    /// <summary>Marca «Entendi que…» — lida por binding TwoWay (atualiza ao desmarcar também).</summary>
    public bool CienciaMarcada
    {
        get => _ciencia;
        set { SetProperty(ref _ciencia, value); this.Revalidar(); }
    }

    private void Revalidar()
    {
        OnPropertyChanged(nameof(PodeRemover));
        OnPropertyChanged(nameof(Motivo));
    }

    /// <summary>Só com base protegida, ciência marcada e senha atual digitada.</summary>
    public bool PodeRemover => BaseProtegida && CienciaMarcada && _senhaAtual.Length > 0;

    /// <summary>Por que o botão «Remover definitivamente» não pode ser acionado; null quando pode.
    /// A ordem reflete a prioridade da tela: base sem senha, <em>depois</em> ciência,
    /// <em>depois</em> a senha atual.</summary>
    public string? Motivo
    {
        get
        {
            string? caminho = _sessao.CaminhoAtual;
            // The check uses "== false", so an unknown result (null) does not block the action
            // here, matching BaseProtegida, which treats null as protected.
            if (caminho is not null && SqlCipherProvider.EstaProtegido(caminho) == false)
                return "Esta base não tem senha própria — não há o que remover. "
                    + "Para protegê-la, use «Definir senha…».";
            if (!CienciaMarcada)
                return "Marque a ciência de que a base ficará sem proteção própria para continuar.";
            if (_senhaAtual.Length == 0)
                return "Digite a senha atual.";
            return null;
        }
    }

    /// <summary>Texto do aviso exibido na tela.</summary>
    public string Aviso => AvisoVerbatim;

    private string _resultado = "";

    /// <summary>Resultado da última ação (vazio até a primeira tentativa).</summary>
    public string Resultado
    {
        get => _resultado;
        private set => SetProperty(ref _resultado, value);
    }

    private RelayCommand? _cmdRemoverCommand;

    public RelayCommand RemoverCommand => _cmdRemoverCommand
        ??= new RelayCommand(() =>
        {
            try
            {
                Resultado = Remover()
                    ? "Senha removida — a base voltou a abrir sem senha."
                    : Erro ?? "Não foi possível remover.";
            }
            catch (Exception ex)
            {
                Resultado = _sessao.VozDaFalhaDaSenha(ex, "A senha não foi removida",
                    "A base continua com a mesma senha.");
            }
        });

    /// <summary>Há base aberta e ela não consta como sem senha.</summary>
    public bool BaseProtegida
    {
        get
        {
            string? caminho = _sessao.CaminhoAtual;
            // "is not false" treats both true and an undetermined state as protected, so removal
            // stays available when the state cannot be read.
            return caminho is not null && SqlCipherProvider.EstaProtegido(caminho) is not false;
        }
    }

    /// <summary>Indica que a remoção chegou a ser pedida à sessão.</summary>
    public bool RemocaoInvocada { get; private set; }

    /// <summary>Mensagem de erro da última remoção, <c>null</c> em sucesso.</summary>
    public string? Erro { get; private set; }

    /// <summary>Executa a remoção sobre o <c>SqlCipherProvider</c> — prova a senha atual abrindo a
    /// conexão (<see cref="InvalidPasswordException"/> traduzido para «Senha atual incorreta»);
    /// só com a senha confirmada chama <c>SessaoBanco.RemoverSenha</c>.
    /// Devolve <c>true</c> em sucesso; <c>false</c> quando não pode (o motivo fica em <see cref="Erro"/>).</summary>
    public bool Remover()
    {
        Erro = null;
        if (!PodeRemover)
        {
            // PodeRemover was false, so Motivo returns a message here; with no open database,
            // BaseProtegida is false and Motivo still falls through to a non-null text.
            Erro = this.Motivo!;
            return false;
        }

        // The path is read again after the check, because the session could have lost its database
        // in between.
        string caminho = _sessao.CaminhoAtual
            ?? throw new InvalidOperationException("Nenhuma base aberta.");

        // Prova a senha atual abrindo e fechando uma conexão.
        try
        {
            // Opening with the typed password proves it before anything changes. Only
            // InvalidPasswordException becomes a false return; other open errors propagate to
            // RemoverCommand's handler.
            _provider.Close(_provider.Open(caminho, _senhaAtual));
        }
        catch (InvalidPasswordException)
        {
            Erro = "Senha atual incorreta.";
            return false;
        }

        // The flag is set before the call, so it stays true even if RemoverSenha throws.
        RemocaoInvocada = true;
        _sessao.RemoverSenha(_senhaAtual);
        return true;
    }
}

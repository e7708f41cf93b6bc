using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Provider;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// A ação LEVE da proteção por senha: o veterinário planta a ÚNICA chave dos dados numa base
/// que ainda não tem. O «Definir» é o <c>DefinirSenha</c> da Sessão, POSTO num botão que só
/// liga com a ciência marcada e a redigitação batida; o «Remover» segue em «Remover senha…».
/// </summary>
public sealed class DefinirSenhaViewModel : ViewModelBase
{
    /// <summary>O aviso exibido junto ao formulário, palavra por palavra.</summary>
    public const string AvisoVerbatim =
        "ATENÇÃO: esta senha é a ÚNICA chave dos seus dados. NÃO há recuperação, NÃO existe "
        + "\"esqueci a senha\". Se você perdê-la, seus dados ficam irrecuperáveis — nem você, nem "
        + "o suporte, nem a BRABELIX conseguem abri-los.";

    private readonly SessaoBanco _sessao;
    private bool _ciencia;
    private RelayCommand _cmdDefinirCommand;
    private string _senha = "";
    private string _redigitacao = "";
    private string _resultado = "";

    /// <summary>
    /// O ctor do design-time do AXAML (<c>Design.DataContext</c>): sem sessão, o «Definir» não faz nada.
    /// </summary>
    public DefinirSenhaViewModel()
    {
    }

    /// <summary>PEDE a sessão — a que serve ao Shell, e portanto a própria base.</summary>
    public DefinirSenhaViewModel(SessaoBanco sessao)
    {
        _sessao = sessao;
        // A base pode mudar por baixo da mesma instância: cada mudança limpa o formulário.
        _sessao.Mudou += Limpar;
    }

    /// <summary>Limpa caixas e resultado: cada abertura é uma tarefa nova.</summary>
    /// <remarks>
    /// E desmarca <c>CienciaMarcada</c>: marcada ao abrir de novo, a ciência não seria mais
    /// mensagem nenhuma.
    /// </remarks>
    public void Limpar()
    {
        _senha = "";
        _redigitacao = "";
        _ciencia = false;
        OnPropertyChanged(nameof(Senha));
        OnPropertyChanged(nameof(Redigitacao));
        OnPropertyChanged(nameof(CienciaMarcada));
        // Resultado is cleared too, so a message from the previous base does not appear over a
        // form opened for the new one.
        Resultado = "";
        Revalidar();
    }

    /// <summary>A senha, como digitada.</summary>
    public string Senha
    {
        get => _senha;
        set { SetProperty(ref _senha, value); Revalidar(); }
    }

    /// <summary>A redigitação da senha.</summary>
    public string Redigitacao
    {
        get => _redigitacao;
        set { SetProperty(ref _redigitacao, value); Revalidar(); }
    }

    /// <summary>
    /// «Entendo que esta senha é a única chave dos meus dados, e que não há recuperação.»
    /// </summary>
    public bool CienciaMarcada
    {
        get => _ciencia;
        set { SetProperty(ref _ciencia, value); Revalidar(); }
    }

    /// <summary>O botão ligado: ciência + senha + redigitação batida. Senha vazia não passa.</summary>
    public bool PodeDefinir
        => CienciaMarcada && _senha.Length > 0 && _senha == _redigitacao;

    /// <summary>O motivo, na ponta da língua: o que falta para o botão ligar; <c>null</c> com ele já ligado.</summary>
    public string? Motivo
    {
        get
        {
            // The checks run in the order the user fills the form, so the first gap is the one
            // reported: with an empty password and the box unticked, the message asks for the
            // password.
            if (_senha.Length == 0) return "Digite uma senha.";
            if (_senha != _redigitacao) return "As senhas não coincidem.";
            if (!CienciaMarcada) return "Marque a ciência de que a senha é a única chave para continuar.";
            return null;
        }
    }

    /// <summary>
    /// Se um «Definir» de verdade já foi DISPARADO nesta instância.
    /// </summary>
    public bool DefinirInvocado { get; private set; }

    /// <summary>O «Definir» em si: passa a senha pela Sessão.</summary>
    public bool Definir()
    {
        if (!PodeDefinir || _sessao is null) return false;
        // A TROCA mora na tela DELA: uma senha nova sobre uma base já protegida é recusada.
        var caminhoAtual = _sessao.CaminhoAtual;
        // EstaProtegido returns a nullable bool: only a definite true blocks the call, so an
        // undetermined state (null) or a session with no open path still goes on to DefinirSenha.
        if (caminhoAtual is not null && SqlCipherProvider.EstaProtegido(caminhoAtual) == true)
        {
            Resultado = "Esta base já está protegida por senha. Para trocá-la, use "
                      + "«Trocar senha…»; para deixá-la sem senha, use «Remover senha…».";
            return false;
        }

        _sessao.DefinirSenha(_senha);
        DefinirInvocado = true;
        return true;
    }

    /// <summary>O aviso verbatim exposto para a view.</summary>
    public string Aviso => AvisoVerbatim;

    /// <summary>O resultado da última tentativa de definir.</summary>
    public string Resultado
    {
        get => _resultado;
        private set => SetProperty(ref _resultado, value);
    }

    /// <summary>O «Definir senha» do AXAML: resultado no visor; na falha, a voz da sessão para falhas de senha.</summary>
    public RelayCommand DefinirCommand => _cmdDefinirCommand ??= new RelayCommand(() =>
    {
        // Cleared first so that the empty-Resultado test after the call can tell a silent refusal
        // from one that explained itself.
        Resultado = "";
        bool definido;
        try
        {
            definido = Definir();
        }
        catch (Exception falha) when (_sessao is not null)
        {
            Resultado = _sessao.VozDaFalhaDaSenha(falha,
                "A senha não foi definida", "A base continua sem senha.");
            return;
        }

        if (definido)
        {
            Resultado = "Senha definida. A partir de agora esta base só abre com ela — e não há "
                      + "recuperação. " + AvisoDosBackupsAbertos();
            // Um clique que confirmou não deixa a senha parada na tela.
            _senha = "";
            _redigitacao = "";
            _ciencia = false;
            OnPropertyChanged(nameof(Senha));
            OnPropertyChanged(nameof(Redigitacao));
            OnPropertyChanged(nameof(CienciaMarcada));
            Revalidar();
        }
        else if (string.IsNullOrEmpty(Resultado))
        {
            // Botão desligado clicado por acidente: o Motivo diz por quê.
            Resultado = Motivo ?? "Não foi possível definir.";
        }
    });

    // ------------------------------------------------------------------
    //  A declaração HONESTA sobre os backups já feitos.
    // ------------------------------------------------------------------

    /// <summary>
    /// A fonte das cópias da pasta de backups, já em memória.
    /// </summary>
    public Func<IReadOnlyList<CopiaGuardada>>? CopiasDaBase { get; set; }

    /// <summary>
    /// As cópias JÁ FEITAS que hoje abrem SEM senha.
    /// </summary>
    /// <remarks>
    /// Por <c>EstaProtegido</c> e nunca por terminação de nome. Só entra a cópia que com
    /// certeza não está protegida; qualquer falha devolve a lista vazia.
    /// </remarks>
    public IReadOnlyList<CopiaGuardada> BackupsAbertos()
    {
        // Any failure, whether from the copy source or from inspecting a file, empties the whole
        // list and falls back to the generic warning instead of failing the success message.
        try
        {
            return (CopiasDaBase?.Invoke() ?? Array.Empty<CopiaGuardada>())
                .Where(c => SqlCipherProvider.EstaProtegido(c.Caminho) == false)
                .ToList();
        }
        catch
        {
            return Array.Empty<CopiaGuardada>();
        }
    }

    /// <summary>
    /// O AVISO depois do «Senha definida…» sobre os backups que continuam abrindo sem senha.
    /// Sem backups abertos conhecidos, o aviso genérico sobre cópias levadas para outro lugar.
    /// </summary>
    public string AvisoDosBackupsAbertos()
    {
        var abertos = BackupsAbertos();
        if (abertos.Count == 0)
            return "Se você levou cópias de backup desta base para outro lugar antes de hoje, elas "
                 + "continuam abrindo sem senha: guarde-as em lugar seguro ou apague-as.";

        // The folder is taken from the first copy only; the text assumes all copies share the
        // backups folder. Example: three open copies give «Os 3 backups … continuam» and the
        // plural «guarde-os».
        var pasta = Path.GetDirectoryName(abertos[0].Caminho) ?? "";
        var quantos = abertos.Count == 1
            ? "O backup desta base feito antes de hoje continua"
            : $"Os {abertos.Count} backups desta base feitos antes de hoje continuam";
        var guarde = abertos.Count == 1
            ? "guarde-o em lugar seguro ou apague-o"
            : "guarde-os em lugar seguro ou apague-os";
        return $"{quantos} abrindo sem senha, na pasta «{pasta}», como qualquer cópia levada para "
            + $"outro lugar: {guarde}. Os backups feitos a partir de agora já saem protegidos pela senha.";
    }

    private void Revalidar()
    {
        // PodeDefinir and Motivo are computed values, so each change to an input has to announce
        // both for the button and the hint to update.
        OnPropertyChanged(nameof(PodeDefinir));
        OnPropertyChanged(nameof(Motivo));
    }
}

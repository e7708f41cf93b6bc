using Avalonia.Threading;
using BRABELIX.Data.Provider;
using BRABELIX.Data.Security;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// A base aberta do programa: uma só por vez, com a conexão que as telas usam, o caminho do
/// arquivo e a senha com que ele abriu. Abrir, criar, fechar e trocar a senha passam por aqui, e
/// cada troca avisa quem escuta <see cref="Mudou"/>.
/// </summary>
public sealed class SessaoBanco
{
    private readonly SqlCipherProvider _provider;
    private readonly ProtegerBancoService _protecao;
    private readonly PreferenciasService _prefs;

    public SessaoBanco(SqlCipherProvider provider, ProtegerBancoService protecao, PreferenciasService prefs)
    {
        _provider = provider;
        _protecao = protecao;
        _prefs = prefs;
    }

    /// <summary>A conexão da base aberta; <c>null</c> sem base.</summary>
    public SqliteConnection? Conexao { get; private set; }

    /// <summary>O arquivo da base aberta; <c>null</c> sem base.</summary>
    public string? CaminhoAtual { get; private set; }

    public bool Aberto => Conexao is not null;

    /// <summary>
    /// A senha com que a base aberta abriu (<c>null</c> sem senha): quem abre outra conexão
    /// sobre o mesmo arquivo usa esta.
    /// </summary>
    public string? SenhaRetida { get; private set; }

    /// <summary>A base abriu, fechou ou trocou de senha.</summary>
    public event Action? Mudou;

    /// <summary>Cria o arquivo (sem senha) e o deixa aberto como a base da sessão.</summary>
    public void Criar(string caminho)
    {
        Fechar();
        Tomar(caminho, null);
    }

    /// <summary>
    /// Abre a base com a senha dada. Outra janela com a mesma base recusa a abertura; a base
    /// que estava aberta, se era outra, é fechada antes.
    /// </summary>
    public void Abrir(string caminho, string? senha)
    {
        if (!string.Equals(CaminhoAtual, caminho, StringComparison.OrdinalIgnoreCase)
            && TravaDaBase.EmOutraJanela(caminho))
            throw new BaseEmOutraJanelaException();
        Fechar();
        Tomar(caminho, senha);
    }

    private void Tomar(string caminho, string? senha)
    {
        Conexao = _provider.Open(caminho, senha);
        CaminhoAtual = caminho;
        SenhaRetida = senha;
        TravaDaBase.Tomar(caminho);
        // The recents list and the base reopened at the next start come from here.
        try { _prefs.RegistrarAbertura(caminho, DateTimeOffset.UtcNow.ToString("O")); }
        catch (Exception ex) { RegistroDeFalhas.Gravar(ex, "base: recentes"); }
        Mudou?.Invoke();
    }

    /// <summary>Fecha a base aberta, se houver; sem base, não faz nada.</summary>
    public void Fechar()
    {
        if (Conexao is null) return;
        Soltar();
        Mudou?.Invoke();
    }

    private void Soltar()
    {
        var conexao = Conexao!;
        var caminho = CaminhoAtual!;
        Conexao = null;
        CaminhoAtual = null;
        SenhaRetida = null;
        try { _provider.Close(conexao); }
        finally { TravaDaBase.Soltar(caminho); }
    }

    /// <summary>
    /// Uma conexão a mais sobre a base aberta, para trabalho fora da tela (relatórios pesados);
    /// quem pede fecha.
    /// </summary>
    public SqliteConnection AbrirConexaoParalela()
    {
        var caminho = CaminhoAtual ?? throw new InvalidOperationException("Nenhuma base aberta.");
        return _provider.Open(caminho, SenhaRetida);
    }

    /// <summary>Põe a senha na base aberta e a reabre com ela.</summary>
    public void DefinirSenha(string senha) => TrocarProtecao(
        caminho => _protecao.Definir(caminho, senha), senha);

    /// <summary>Tira a senha da base aberta, provada a atual, e a reabre sem senha.</summary>
    public void RemoverSenha(string senhaAtual) => TrocarProtecao(
        caminho => _protecao.Remover(caminho, senhaAtual), null);

    /// <summary>Troca a senha da base aberta (a atual provada pelo rekey) e a reabre com a nova.</summary>
    public void TrocarSenha(string senhaAtual, string senhaNova) => TrocarProtecao(
        caminho => new RekeyService(_provider).Rekey(caminho, senhaAtual, senhaNova), senhaNova);

    private void TrocarProtecao(Action<string> trocar, string? senhaNova)
    {
        var caminho = CaminhoAtual ?? throw new InvalidOperationException("Nenhuma base aberta.");
        var senhaAntes = SenhaRetida;
        // The file is swapped on disk, so no connection of ours may hold it meanwhile.
        Soltar();
        try
        {
            trocar(caminho);
        }
        catch
        {
            // The original file is untouched on failure: it opens again as it was.
            Tomar(caminho, senhaAntes);
            throw;
        }
        Tomar(caminho, senhaNova);
    }

    /// <summary>
    /// A frase de uma falha ao pôr, trocar ou tirar a senha: o que não aconteceu, por quê, e como
    /// a base ficou.
    /// </summary>
    public string VozDaFalhaDaSenha(Exception falha, string oQueNaoAconteceu, string comoFicou)
    {
        RegistroDeFalhas.Gravar(falha, "base: senha");
        var porque = falha switch
        {
            InvalidPasswordException => "a senha atual não confere",
            RekeyFailedException => "a troca parou no meio e o arquivo original foi mantido",
            UnauthorizedAccessException => "o BRABELIX não pode gravar na pasta da base",
            IOException => "o arquivo está em uso por outro programa ou o disco está cheio",
            InvalidOperationException => "não há base aberta",
            _ => "houve uma falha inesperada (" + falha.GetType().Name + ")",
        };
        return $"{oQueNaoAconteceu}: {porque}. {comoFicou}";
    }

    /// <summary>
    /// Leva a ação para a thread da interface (quem confere a base em segundo plano avisa por aqui);
    /// já nela, roda na hora.
    /// </summary>
    public void Despachar(Action acao)
    {
        if (Dispatcher.UIThread.CheckAccess()) acao();
        else Dispatcher.UIThread.Post(acao);
    }
}

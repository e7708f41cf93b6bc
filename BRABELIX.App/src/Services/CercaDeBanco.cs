using BRABELIX.Data.Infra;

namespace BRABELIX.App.Services;

/// <summary>
/// A cerca da base aberta: sem licença que permita gravar, a conexão da sessão fica em
/// <c>PRAGMA query_only</c> (ver, exportar e backup seguem). A cerca é refeita quando a base muda,
/// quando a licença muda e a cada tela aberta — o prazo pode ter vencido com o programa aberto.
/// </summary>
public sealed class CercaDeBanco
{
    private readonly SessaoBanco _sessao;
    private readonly GuardaDeEscrita _guarda;

    public CercaDeBanco(SessaoBanco sessao, GuardaDeEscrita guarda, Navegador nav)
    {
        _sessao = sessao;
        _guarda = guarda;
        _sessao.Mudou += Aplicar;
        _guarda.Mudou += Aplicar;
        nav.TelaMudou += Aplicar;
        Aplicar();
    }

    /// <summary>A cerca está ligada na conexão da sessão.</summary>
    public bool Ligada { get; private set; }

    /// <summary>Liga ou desliga a cerca conforme a licença, na base aberta agora.</summary>
    public void Aplicar()
    {
        var conexao = _sessao.Conexao;
        if (conexao is null) { Ligada = false; return; }
        try
        {
            var ligar = !_guarda.PodeEscrever;
            if (CercaDeEscrita.Ligada(conexao) != ligar) CercaDeEscrita.Definir(conexao, ligar);
            Ligada = ligar;
        }
        catch (Exception ex)
        {
            RegistroDeFalhas.Gravar(ex, "base: cerca");
        }
    }
}

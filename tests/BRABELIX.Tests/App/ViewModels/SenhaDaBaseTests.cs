using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Migration;
using BRABELIX.Data.Provider;
using BRABELIX.Data.Security;
using Xunit;

namespace BRABELIX.Tests.App.ViewModels;

/// <summary>
/// The password forms of the base jobs (banco.senha.definir, banco.senha.trocar): what each form
/// asks before its button turns on, in the order the form fills, and that a wrong current password
/// changes nothing.
/// </summary>
public class SenhaDaBaseTests : IDisposable
{
    private static readonly SqlCipherProvider P = new();
    /// <summary>
    /// One folder per instance holds both the base and prefs.json, so Dispose removes both at once.
    /// </summary>
    private readonly string _pasta = Path.Combine(Path.GetTempPath(), "brabelix-vm-" + Guid.NewGuid().ToString("N"));
    private readonly string _base;
    private readonly SessaoBanco _sessao;

    public SenhaDaBaseTests()
    {
        Directory.CreateDirectory(_pasta);
        _base = Path.Combine(_pasta, "casa.db");
        // The base is created with the password and migrated on a separate connection, which is
        // closed before the session opens the file.
        var c = P.Open(_base, "antiga");
        new MigrationRunner().Migrate(c, EsquemaBrabelix.Aplicaveis);
        SqlCipherProvider.CloseUntimed(c);
        _sessao = new SessaoBanco(P, new ProtegerBancoService(P), new PreferenciasService(Path.Combine(_pasta, "prefs.json")));
        _sessao.Abrir(_base, "antiga");
    }

    public void Dispose()
    {
        _sessao.Fechar();
        // A handle still open can block the delete; a leftover temp folder must not fail the test.
        try { Directory.Delete(_pasta, true); } catch (IOException) { }
    }

    /// <summary>
    /// Only a wrong password counts as "does not open"; any other exception propagates and fails
    /// the test.
    /// </summary>
    private static bool Abre(string caminho, string? senha)
    {
        try { P.Close(P.Open(caminho, senha)); return true; }
        catch (InvalidPasswordException) { return false; }
    }

    [Fact]
    public void Trocar_senha_pede_o_formulario_na_ordem_em_que_ele_se_preenche()
    {
        var vm = new TrocarSenhaViewModel(P, _sessao);
        Assert.True(vm.BaseProtegida);
        Assert.Equal("Digite a senha atual.", vm.Motivo);
        vm.SenhaAtual = "antiga";
        Assert.Equal("Digite a senha nova.", vm.Motivo);
        vm.NovaSenha = "nova";
        vm.Redigitacao = "nava";
        Assert.Equal("As senhas novas não coincidem.", vm.Motivo);
        // The chained assignment sets both fields to the current password; this check comes only
        // after the two new fields match.
        vm.NovaSenha = vm.Redigitacao = "antiga";
        Assert.Equal("A senha nova é igual à atual.", vm.Motivo);
        vm.NovaSenha = vm.Redigitacao = "nova";
        // The messages follow the form: current, new, match, different from current,
        // acknowledgement. Each one shows only once every earlier condition passes.
        Assert.False(vm.PodeTrocar);
        Assert.StartsWith("Marque a ciência", vm.Motivo);
        vm.CienciaMarcada = true;
        Assert.Null(vm.Motivo);
        Assert.True(vm.PodeTrocar);
    }

    [Fact]
    public void Trocar_senha_recusa_a_atual_errada_e_nada_muda()
    {
        var vm = new TrocarSenhaViewModel(P, _sessao)
        {
            SenhaAtual = "errada", NovaSenha = "nova", Redigitacao = "nova", CienciaMarcada = true,
        };
        Assert.False(vm.Trocar());
        Assert.Equal("Senha atual incorreta.", vm.Erro);
        // The session is closed first, so the file is opened by path alone and not through the
        // session's connection.
        _sessao.Fechar();
        Assert.True(Abre(_base, "antiga"));
        Assert.False(Abre(_base, "nova"));
    }

    [Fact]
    public void Trocar_senha_com_a_atual_certa_reabre_a_base_com_a_nova()
    {
        var vm = new TrocarSenhaViewModel(P, _sessao)
        {
            SenhaAtual = "antiga", NovaSenha = "nova", Redigitacao = "nova", CienciaMarcada = true,
        };
        Assert.True(vm.Trocar());
        Assert.Null(vm.Erro);
        Assert.True(_sessao.Aberto);
        Assert.Equal("nova", _sessao.SenhaRetida);
        _sessao.Fechar();
        Assert.True(Abre(_base, "nova"));
        Assert.False(Abre(_base, "antiga"));
    }

    [Fact]
    public void Definir_senha_pede_senha_redigitacao_e_ciencia_e_recusa_base_ja_protegida()
    {
        var vm = new DefinirSenhaViewModel(_sessao);
        Assert.Equal("Digite uma senha.", vm.Motivo);
        vm.Senha = "outra";
        vm.Redigitacao = "otra";
        Assert.Equal("As senhas não coincidem.", vm.Motivo);
        vm.Redigitacao = "outra";
        Assert.StartsWith("Marque a ciência", vm.Motivo);
        vm.CienciaMarcada = true;
        Assert.Null(vm.Motivo);
        Assert.True(vm.PodeDefinir);
        // This base already has a password: changing it is the other form's job.
        Assert.False(vm.Definir());
        Assert.Contains("Trocar senha", vm.Resultado);
        // The refusal comes before the password is set, so the call is never made.
        Assert.False(vm.DefinirInvocado);
    }
}

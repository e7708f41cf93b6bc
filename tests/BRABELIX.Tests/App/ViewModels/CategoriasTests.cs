using BRABELIX.App.ViewModels;
using BRABELIX.Data.Migration;
using BRABELIX.Data.Provider;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BRABELIX.Tests.App.ViewModels;

/// <summary>
/// Creating categories in the register (tela.categorias): the tree goes three levels deep, a name
/// can't repeat in the same place, the selected category's own name is refused, and a child takes
/// its mother's side (income or not) whatever the box says.
/// </summary>
public class CategoriasTests : IDisposable
{
    private static readonly SqlCipherProvider P = new();
    private readonly string _caminho = Path.Combine(Path.GetTempPath(), "brabelix-cat-" + Guid.NewGuid().ToString("N") + ".db");
    private readonly SqliteConnection _conn;

    public CategoriasTests()
    {
        _conn = P.Open(_caminho, null);
        new MigrationRunner().Migrate(_conn, EsquemaBrabelix.Aplicaveis);
    }

    public void Dispose()
    {
        SqlCipherProvider.CloseUntimed(_conn);
        foreach (var f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(_caminho) + "*")) File.Delete(f);
    }

    private static CategoriaNo? Achar(IEnumerable<CategoriaNo> nos, long id)
    {
        foreach (var n in nos)
        {
            if (n.Id == id) return n;
            if (Achar(n.Filhas, id) is { } f) return f;
        }
        return null;
    }

    private static long CriarEm(CategoriasViewModel vm, long? paiId, string nome, string natureza = "despesa")
    {
        vm.Selecionada = paiId is long p ? Achar(vm.Arvore, p) : null;
        vm.Natureza = natureza;
        vm.Nome = nome;
        var c = vm.Criar();
        Assert.NotNull(c);
        return c!.Id;
    }

    [Fact]
    public void A_arvore_vai_ate_tres_niveis()
    {
        var vm = new CategoriasViewModel(_conn);
        var grupo = CriarEm(vm, null, "Grupo do teste");
        var sub = CriarEm(vm, grupo, "Sub do teste");
        var folha = CriarEm(vm, sub, "Folha do teste");

        vm.Selecionada = Achar(vm.Arvore, folha);
        Assert.Equal(3, vm.Selecionada!.Nivel);
        Assert.False(vm.PodeCriarFilha);
        vm.Nome = "Abaixo da folha";
        Assert.False(vm.PodeCriarCategoria);
        Assert.Null(vm.Criar());
        Assert.Contains("terceiro nível", vm.Resultado);
    }

    [Fact]
    public void Nome_repetido_no_mesmo_lugar_e_o_da_propria_selecionada_sao_recusados()
    {
        var vm = new CategoriasViewModel(_conn);
        var grupo = CriarEm(vm, null, "Casa do teste");
        CriarEm(vm, grupo, "Luz");

        vm.Selecionada = Achar(vm.Arvore, grupo);
        vm.Nome = " luz ";
        Assert.Null(vm.Criar());
        Assert.Contains("Já existe", vm.Resultado);

        vm.Selecionada = Achar(vm.Arvore, grupo);
        vm.Nome = "casa do teste";
        Assert.False(vm.PodeCriarCategoria);
        Assert.Contains("é o nome da categoria selecionada", vm.MotivoCriar);
        Assert.Null(vm.Criar());

        vm.Selecionada = null;
        vm.Nome = "";
        Assert.False(vm.PodeCriarCategoria);
        Assert.Null(vm.Criar());
        Assert.Equal("Digite o nome da categoria.", vm.Resultado);
    }

    [Fact]
    public void A_filha_fica_do_lado_da_mae()
    {
        var vm = new CategoriasViewModel(_conn);
        var renda = CriarEm(vm, null, "Renda do teste", "receita");
        var filha = CriarEm(vm, renda, "Bico", "despesa");
        Assert.Equal("receita", Achar(vm.Arvore, filha)!.Categoria.Natureza);
    }
}

using BRABELIX.Data.Migration;
using BRABELIX.Data.Migration.Migrations;
using BRABELIX.Data.Provider;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.Data;

public class MigracoesTests
{
    [Fact]
    public void Base_nova_chega_a_ultima_versao_e_a_segunda_abertura_nao_muda_nada()
    {
        using var b = new BaseTemporaria();
        var runner = new MigrationRunner();
        // Pinned on purpose: adding a migration must change this number too.
        Assert.Equal(241, EsquemaBrabelix.VersaoAplicavel);
        Assert.Equal(EsquemaBrabelix.VersaoAplicavel, runner.CurrentVersion(b.Conn));
        // A sentinela fica no registro, fora do esquema que o programa aplica.
        Assert.Equal(MigrationSentinela.NumeroDaSentinela, EsquemaBrabelix.VersaoAlvo);
        Assert.DoesNotContain(EsquemaBrabelix.Aplicaveis, m => m is MigrationSentinela);

        // A dump of the whole sqlite_master, taken before the second run, to prove that run alters
        // nothing.
        var esquema = b.Conn.Query<string>("SELECT type || ' ' || name || ' ' || COALESCE(sql,'') FROM sqlite_master ORDER BY 1").ToList();
        // Zero is the number of migrations applied to a base that is already current.
        Assert.Equal(0, runner.Migrate(b.Conn, EsquemaBrabelix.Aplicaveis));
        Assert.Equal(esquema, b.Conn.Query<string>("SELECT type || ' ' || name || ' ' || COALESCE(sql,'') FROM sqlite_master ORDER BY 1").ToList());

        // As sementes entraram: a árvore de categorias, as instituições e o catálogo de ativos.
        Assert.Equal("imposto de renda (DARF)", b.Conn.ExecuteScalar<string>("SELECT nome FROM categoria WHERE codigo='V2-10-01-01' AND ativa=1"));
        Assert.Equal("BCO BTG PACTUAL S.A.", b.Conn.ExecuteScalar<string>("SELECT nome_curto FROM instituicao WHERE codigo='208'"));
        Assert.Equal("acao", b.Conn.ExecuteScalar<string>("SELECT classe FROM catalogo_ativo WHERE ticker='PETR4'"));
        // Every coded category uses the V2- prefix; a seed with any other code fails here.
        Assert.Equal(0, b.Conn.ExecuteScalar<long>("SELECT COUNT(*) FROM categoria WHERE codigo IS NOT NULL AND codigo NOT LIKE 'V2-%'"));
    }

    [Fact]
    public void Base_mais_nova_que_o_programa_ou_sem_registro_de_versao_e_recusada_sem_mudar()
    {
        using var b = new BaseTemporaria();
        // The list given stops at 100 while the base is at 241, so the runner refuses it as a
        // downgrade.
        Assert.Throws<DowngradeBlockedException>(() => new MigrationRunner().Migrate(b.Conn, EsquemaBrabelix.Ate(100)));

        var outro = Path.Combine(Path.GetTempPath(), "brabelix-outro-" + Guid.NewGuid().ToString("N") + ".db");
        var c = BaseTemporaria.Provedor.Open(outro);
        try
        {
            // A table with no version registry makes the base foreign; the refusal must come
            // before any table of the program is created.
            c.Execute("CREATE TABLE cliente (id INTEGER PRIMARY KEY)");
            Assert.Throws<EsquemaSemControleException>(() => new MigrationRunner().Migrate(c, EsquemaBrabelix.Aplicaveis));
            Assert.Equal(0, c.ExecuteScalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE name='conta'"));
        }
        finally
        {
            SqlCipherProvider.CloseUntimed(c);
            foreach (var f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(outro) + "*")) File.Delete(f);
        }
    }

    [Fact]
    public void Darf_ja_pago_antes_da_v23_chega_a_ultima_versao_com_o_valor_pago()
    {
        var caminho = Path.Combine(Path.GetTempPath(), "brabelix-v22-" + Guid.NewGuid().ToString("N") + ".db");
        var c = BaseTemporaria.Provedor.Open(caminho);
        try
        {
            // Stop at version 22 and insert a paid row with that version's columns only; the later
            // migrations must carry the value into valor_pago.
            new MigrationRunner().Migrate(c, EsquemaBrabelix.Ate(22));
            c.Execute("INSERT INTO darf(codigo, competencia, valor, vencimento, status, criado_em) VALUES('6015','2024-03','150.00','2024-04-30','pago','2024-04-01')");
            new MigrationRunner().Migrate(c, EsquemaBrabelix.Aplicaveis);
            Assert.Equal(EsquemaBrabelix.VersaoAplicavel, new MigrationRunner().CurrentVersion(c));
            Assert.Equal("150.00", c.ExecuteScalar<string>("SELECT valor_pago FROM darf WHERE codigo='6015'"));
        }
        finally
        {
            SqlCipherProvider.CloseUntimed(c);
            foreach (var f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(caminho) + "*")) File.Delete(f);
        }
    }
}

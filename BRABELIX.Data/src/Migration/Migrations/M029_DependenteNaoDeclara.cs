using Dapper;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// <b>M029 — o dependente do IR não abre declaração</b> (conserto medido na v52 §7 #4; o nó:
/// <c>MIGRA-CONTA-DEPENDENTE-DECL</c>).
/// </summary>
/// <remarks>
/// <para><b>O que a migração faz, e por quê exatamente isto.</b> É DESATIVAÇÃO, e nada mais: a linha de
/// <c>unidade_declaratoria</c> que nomeia um dependente como titular agora existe com
/// <c>ativa = 0</c>. Nada é apagado.</para>
/// <para><b>Por que não apagar.</b> Apagar aqui ERRA por cima do que já saiu para a Receita: a declaração
/// deixaria de retratar o seu ano-base, e <c>declaracao.unidade_declaratoria_id</c> pode já apontar para a
/// linha. Desativar só de <b>agora em diante</b>; o que tem declaração vinculada fica.</para>
/// </remarks>
public sealed class M029_DependenteNaoDeclara : IMigration
{
    public int Version => 29;
    public string Name => "dependente-nao-tem-unidade-declaratoria-propria";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        // 🔑 Só fecha o que AINDA está aberto e fica de fora o que já tem declaração vinculada — o
        //    histórico que foi à Receita não se reescreve, por nenhum caminho.
        conn.Execute("""
            UPDATE unidade_declaratoria
               SET ativa = 0
             WHERE ativa = 1
               AND pessoa_id IN (SELECT id FROM pessoa
                                  WHERE dependente_irpf = 1
                                     OR papel LIKE 'dependente\_%' ESCAPE '\')
               AND NOT EXISTS (SELECT 1 FROM declaracao d
                                WHERE d.unidade_declaratoria_id = unidade_declaratoria.id);
            """);
    }
}

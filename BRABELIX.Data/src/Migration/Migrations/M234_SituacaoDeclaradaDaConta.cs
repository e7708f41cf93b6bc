using Dapper;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// A SITUAÇÃO EM QUE A PROPRIA INSTITUIÇÃO SE DECLAROU NA REDE — o que ela recebeu da B3 e
/// publicou. 1 ATIVA · 3 SUSPENSA-POR-DETERMINAÇÃO-DE-ÓRGÃO-COMPETENTE · 4 ENCERRADA.
///
/// É um FATO cru, NÃO uma escolha minha. O reverso não tem como decidir SOZINHO "esta conta
/// foi encerrada" — uma conta SEM movimento também abre, e o manual diz exatamente isso
/// («inativas eventualmente existentes na B3» resolvem-se na ooperação). O reverso só pode
/// OFERECER, puxando o gancho da rede que já olha a conta; o dono é que aceita. Logo,
/// qualquer leitura daqui é DIAGNÓSTICA — NUNCA vira escolha nem orçamento.
///
/// NULL = esta corretora não é da rede de participantes (ficava local-first na versão que
/// analisava o arquivo no reverso) → permanece INCONSULTADA, e o reverso trata como circuito
/// aberto: presume-se NEGADA, nunca PRESUMIDA-ENCERRADA. O campo acompanha a conta INTEIRA
/// (levantamento.conta) e o reverso lê o agregado dela: ao bucar POR UMA POSIÇÃO, uma conta
/// já de outro dia — por isso PREENCHE-SE NA COSTURA, NÃO NA DECLARAÇÃO.
///
/// Sempre a mesma por conta dentro do lote; diverge ENTRE LOTES quando o último entra no
/// apagão dentro de um intervalo que já trazia um dela — e diagnotica, NUNCA ordena nem arbitra.
/// </summary>
public sealed class M234_SituacaoDeclaradaDaConta : IMigration
{
    public int Version => 234;
    public string Name => "situacao-declarada-da-conta";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        // PORTA DA CONTA OU RECONSTRÓI O BANCO (ADR-016 · M139b): o campo VIVE em conta.
        if (conn.ExecuteScalar<long>(
            "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='conta'") == 0)
            return;

        // The column is nullable with no default, so every existing account starts as NULL.
        if (conn.ExecuteScalar<long>(
            "SELECT count(*) FROM pragma_table_info('conta') WHERE name='situacao_declarada'") == 0)
            conn.Execute("ALTER TABLE conta ADD COLUMN situacao_declarada TEXT NULL;");
    }
}

using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O modo gravação com <c>--cotacoes=</c>: as cotações vêm de um arquivo dado, não do serviço.
/// Cada base aberta na sessão recebe as linhas de <c>cotacao_local</c> desse arquivo (as que ela
/// ainda não tem), para a gravação mostrar sempre os mesmos números.
/// </summary>
public static class CotacoesDaGravacao
{
    public static void Ligar(SessaoBanco sessao, string arquivo)
    {
        void Trazer()
        {
            if (sessao.Conexao is not { } conexao) return;
            // A base created in the session is migrated right after it opens: the copy waits for
            // the interface's next turn, when cotacao_local exists.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!ReferenceEquals(sessao.Conexao, conexao)) return;
                try { Copiar(conexao, arquivo); }
                catch (Exception ex) { RegistroDeFalhas.Gravar(ex, "gravação: cotações"); }
            });
        }
        sessao.Mudou += Trazer;
        Trazer();
    }

    private static void Copiar(SqliteConnection conexao, string arquivo)
    {
        conexao.Execute("ATTACH DATABASE @arquivo AS gravacao", new { arquivo });
        try
        {
            // Only the columns both tables have are copied, so a recording made on another
            // schema version still loads.
            var daBase = conexao.Query<string>("SELECT name FROM pragma_table_info('cotacao_local')").ToHashSet();
            var colunas = conexao.Query<string>("SELECT name FROM pragma_table_info('cotacao_local', 'gravacao')")
                .Where(c => c != "id" && daBase.Contains(c)).ToList();
            if (colunas.Count == 0) return;
            var lista = string.Join(", ", colunas);
            conexao.Execute($"INSERT OR IGNORE INTO main.cotacao_local ({lista}) SELECT {lista} FROM gravacao.cotacao_local");
        }
        finally
        {
            conexao.Execute("DETACH DATABASE gravacao");
        }
    }
}

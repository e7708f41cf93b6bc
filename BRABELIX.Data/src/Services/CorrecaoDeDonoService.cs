using Dapper;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// Corrige o titular de uma conta cadastrada na pessoa errada: a conta inteira, com todo o seu
/// passado, passa a ser da pessoa certa. É o oposto da <see cref="MigracaoTitularidadeService"/>,
/// que troca o dono a partir de uma data e deixa o passado com o antigo.
/// </summary>
public sealed class CorrecaoDeDonoService
{
    private readonly SqliteConnection _conn;

    public CorrecaoDeDonoService(SqliteConnection conn) => _conn = conn;

    /// <summary>O que a correção faria; <see cref="PrevisaoDaCorrecao.Impedimento"/> diz por que não pode.</summary>
    public PrevisaoDaCorrecao Prever(long contaId, long novaPessoaId)
    {
        var conta = _conn.QuerySingleOrDefault<(long Id, string Nome, long? PessoaId)>(
            "SELECT id, nome, pessoa_id FROM conta WHERE id = @id", new { id = contaId });
        if (conta.Id == 0) return PrevisaoDaCorrecao.Recusada("Conta inexistente.");
        var pessoa = _conn.ExecuteScalar<string?>("SELECT nome FROM pessoa WHERE id = @p", new { p = novaPessoaId });
        if (pessoa is null) return PrevisaoDaCorrecao.Recusada("A pessoa escolhida não existe.");
        if (conta.PessoaId == novaPessoaId)
            return PrevisaoDaCorrecao.Recusada($"A conta «{conta.Nome}» já é de {pessoa}. Nada a corrigir.");
        var antigo = conta.PessoaId is { } p
            ? _conn.ExecuteScalar<string?>("SELECT nome FROM pessoa WHERE id = @p", new { p }) ?? "(sem titular)"
            : "(sem titular)";
        var n = _conn.ExecuteScalar<int>("SELECT COUNT(*) FROM lancamento WHERE conta_id = @c", new { c = contaId });
        return new PrevisaoDaCorrecao(conta.Nome, antigo, pessoa, n, null);
    }

    /// <summary>Faz a correção que <see cref="Prever"/> permite; o que ela recusa lança, sem gravar.</summary>
    public PrevisaoDaCorrecao Executar(long contaId, long novaPessoaId)
    {
        var previsao = Prever(contaId, novaPessoaId);
        if (!previsao.Pode) throw new InvalidOperationException(previsao.Impedimento);
        _conn.Execute("UPDATE conta SET pessoa_id = @p WHERE id = @c", new { p = novaPessoaId, c = contaId });
        return previsao;
    }
}

/// <summary>A correção do titular: a conta, o dono de antes e o novo, e quantos lançamentos passam com ela.</summary>
public sealed record PrevisaoDaCorrecao(string ContaNome, string DonoAntigo, string DonoNovo, int Lancamentos, string? Impedimento)
{
    public bool Pode => Impedimento is null;

    /// <summary>A pergunta que a tela faz antes de confirmar.</summary>
    public string Resumo => Pode
        ? $"Corrigir o titular de «{ContaNome}»: de {DonoAntigo} para {DonoNovo}. A conta inteira passa, com " +
          $"{Plural.De(Lancamentos, "lançamento", "lançamentos")}, e tudo o que ela tem passa a contar para {DonoNovo}."
        : Impedimento!;

    public static PrevisaoDaCorrecao Recusada(string porque) => new("", "", "", 0, porque);
}

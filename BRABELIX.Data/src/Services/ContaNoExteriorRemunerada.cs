using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// <para>A marca «remunerada» da conta do exterior, do lado da conta. A conta remunerada é <i>aplicação financeira no exterior</i> (Lei 14.754/2023, art. 3º, § 1º, I): os rendimentos dela entram na apuração do exterior, a 15% (art. 2º, § 1º).</para>
/// <para>Marcar a conta a liga a uma <c>aplicacao_exterior</c> do tipo conta (<c>aplicacao_exterior.conta_id</c>), no <b>agrupamento 06.01</b>, criada na primeira marca e reaproveitada depois — uma aplicação por conta.</para>
/// <para>A conta não remunerada deixa a variação cambial do saldo fora do IRPF (art. 2º, § 3º).</para>
/// </summary>
public sealed class ContaNoExteriorRemunerada(SqliteConnection conn) {
    private readonly SqliteConnection _conn = conn;
    private readonly AplicacaoExteriorRepository _apps = new(conn);

    /// <summary>O grupo e código da aplicação ligada à conta marcada.</summary>
    public const string GrupoECodigoDaConta = "06.01";

    /// <summary>Pronta para servir? A base tem a marca de remuneração e o vínculo conta↔aplicação.</summary>
    public bool Disponivel => _apps.TemMarcaDeRemuneracao() && _apps.TemContaLigada();

    /// <summary>A aplicação ativa ligada a esta conta. Nula fora da base pronta ou sem aplicação ligada.</summary>
    public long? AplicacaoLigada(long contaId) => !Disponivel ? null : _apps.DoAtivo("conta", contaId);

    /// <summary>A conta está marcada como remunerada? Sem aplicação ligada, não.</summary>
    public bool Remunerada(long contaId)
    {
        // With no linked application, or on a base without the flag, the account counts as not
        // interest-bearing, so the repository is never asked about a missing id.
        var aplicacaoLigada = AplicacaoLigada(contaId);
        if (aplicacaoLigada is long ligada) return _apps.Remunerada(ligada);
        return false;
    }

    /// <summary>As contas que já têm a marca: as contas ligadas cuja aplicação não está entre as não remuneradas. Vazio fora da base pronta.</summary>
    public IReadOnlySet<long> Remuneradas()
    {
        // An older base lacks the flag and the link columns, so it yields an empty set instead of
        // querying them.
        if (!Disponivel) return new HashSet<long>();
        var naoRemuneradas = _apps.NaoRemuneradas();
        // The filter is applied in memory: a linked account drops out only when its application
        // appears among the non-interest-bearing ones; the account id, not the application id, is
        // returned.
        return _apps.ContasLigadas().Where(kv => !naoRemuneradas.ContainsKey(kv.Key)).Select(kv => kv.Value).ToHashSet();
    }

    /// <summary>
    /// <para>Põe (ou tira) a marca e devolve a frase que explica o efeito.</para>
    /// <para>Ao marcar, usa a aplicação ligada ou cria uma (na moeda da conta, USD se vazia; no grupo 06.01; ligada à conta). Ao tirar, desmarca a aplicação ligada e avisa se ela tem rendimento registrado.</para>
    /// </summary>
    public string Definir(long contaId, bool remunerada)
    {
        // Every check runs before any write, so a rejected call leaves the database untouched.
        if (!Disponivel) throw new InvalidOperationException("Esta base ainda não tem a marca da conta remunerada (atualize o BRABELIX): nada foi gravado.");
        var conta = new ContaRepository(_conn).Obter(contaId) ?? throw new InvalidOperationException("A conta não existe mais: nada foi gravado.");
        // Only accounts of type "exterior" can carry the flag; any other type is rejected.
        if (conta.Tipo != "exterior") throw new InvalidOperationException("«" + conta.Nome + "» não é conta no exterior: a marca «remunerada» é só da conta no exterior (Lei 14.754/2023, art. 2º, § 3º). Nada foi gravado.");
        var ligada = AplicacaoLigada(contaId);
        if (remunerada)
        {
            long aplicacaoId;
            // The existing link is reused, keeping one application per account even when the flag
            // is set repeatedly.
            if (ligada is long existente) aplicacaoId = existente;
            else
            {
                // The owner is read directly from the table and may be null.
                var pessoaId = _conn.ExecuteScalar<long?>("SELECT pessoa_id FROM conta WHERE id=@contaId", new { contaId });
                // A blank currency falls back to USD so the new application always has one.
                var aplicacao = _apps.Inserir(AplicacaoExterior.Nova(conta.Nome, string.IsNullOrWhiteSpace(conta.Moeda) ? "USD" : conta.Moeda, "conta", new ContaRepository(_conn).Pais(contaId), pessoaId));
                // Group and code, then the account link, are set right after insertion; without
                // the link, the next call would not find this application and would create a
                // duplicate.
                _apps.DefinirGrupoECodigo(aplicacao.Id, GrupoECodigoDaConta);
                _apps.DefinirContaLigada(aplicacao.Id, contaId);
                aplicacaoId = aplicacao.Id;
            }
            _apps.DefinirRemunerada(aplicacaoId, true);
            return "«" + conta.Nome + "» agora é conta remunerada: é aplicação financeira no exterior (Lei 14.754/2023, art. 3º, § 1º, I) e os rendimentos dela entram na apuração do exterior, a 15% (art. 2º, § 1º). Registre os juros e o imposto pago lá fora em IRPF › Bens e renda no exterior, na aplicação «" + conta.Nome + "»; o saldo continua na conta e conta uma vez só.";
        }
        // Clearing only turns the flag off and keeps the application and its link, so marking
        // again reuses the same one.
        if (ligada is long apl) _apps.DefinirRemunerada(apl, false);
        // Short-circuit: with no linked application the count query never runs and the warning
        // stays off.
        var temLancamentoComAMarca = ligada is long a2 && _conn.ExecuteScalar<long>("SELECT count(*) FROM evento_exterior WHERE aplicacao_exterior_id=@a2 AND tipo='rendimento'", new { a2 }) > 0;
        return "«" + conta.Nome + "» é conta NÃO remunerada: a variação cambial do saldo fica fora do IRPF (Lei 14.754/2023, art. 2º, § 3º)." + (temLancamentoComAMarca ? " Ela tem rendimento registrado em IRPF › Bens e renda no exterior: confira, porque conta não remunerada não rende." : "");
    }
}

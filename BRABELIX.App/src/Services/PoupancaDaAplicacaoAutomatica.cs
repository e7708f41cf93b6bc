using BRABELIX.App.ViewModels;
using System.Globalization;
using System.Text.Json;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.Services;

/// <summary>
/// A poupança do Itaú que, depois da implantação, só tem o saldo da declaração, enquanto o
/// dinheiro está na aplicação automática da conta corrente (AUT MAIS).
/// 
/// Ligar faz a aplicação automática abrir com o saldo da declaração e zera a poupança nesse
/// dia, arquivando a conta. «Desfazer» devolve as duas como estavam.
/// </summary>
public sealed class PoupancaDaAplicacaoAutomatica
{
  public PoupancaDaAplicacaoAutomatica(SqliteConnection conn, string hojeIso)
  {
    DataMapping.Ensure();
    _c = conn;
    _hojeIso = hojeIso;
  }

  public const string PrefixoDoRegistro = "implantacao.poupanca-aut.";

  /// <summary>Descrição do lançamento que zera a poupança no dia da declaração.</summary>
  public const string DescricaoDoEncerramento = "Encerramento: o saldo passou para a aplicação automática do Itaú";

  /// <summary>As origens de importação da declaração (DIRPF).</summary>
  private const string Dirpf = "(SELECT id FROM origem_import WHERE tipo='dirpf')";

  /// <summary>As linhas da aplicação automática no extrato: «APLIC AUT» ou «AUT MAIS».</summary>
  private const string LinhaDaAplicacaoAutomatica = @"(upper(l.descricao) LIKE '%APLIC AUT%' OR upper(l.descricao) LIKE '%AUT MAIS%')";

  /// <summary>
  /// A query error, such as a missing table in an older base, is treated as no rows instead of
  /// failing detection.
  /// </summary>
  private static List<T> Lista<T>(Func<IEnumerable<T>> f)
  {
    try { return f().ToList(); }
    catch (SqliteException) { return new List<T>(); }
  }

  /// <summary>
  /// Se alguma chave de OFX mapeada para a conta é de um banco do Itaú: a aplicação automática
  /// é do Itaú, não de qualquer aplicação automática do mundo.
  /// </summary>
  private bool DoItauPeloOf(long contaId) => System.Linq.Enumerable.Any(Lista(() => _c.Query<string>(
    "SELECT chave_origem FROM mapeamento_import WHERE conta_id=@contaId AND chave_origem LIKE 'of:%'",
    new { contaId })), k =>
  {
    var i = k.IndexOf('|');
    // Keys look like "of:<bank>|<account>"; the bank code is the text between the 3-char "of:"
    // prefix and the first '|'. i > 3 demands a non-empty bank code, so keys without '|' (i = -1)
    // or with an empty code are ignored.
    return i > 3 && CaixinhasDaConta.EhDoItau(k.Substring(3, i - 3));
  });

  /// <summary>Além do saldo, a data da declaração: é dela que a aplicação automática abre.</summary>
  private (decimal Saldo, string Data) SaldoDaDeclaracao(long contaId)
  {
    var filhotes = Lista(() => _c.Query<(string Data, string Valor)>(@"
SELECT data, valor FROM lancamento WHERE conta_id=@contaId AND origem_id IN (SELECT id FROM origem_import WHERE tipo='dirpf') AND "
    + DataCalendario.SqlLente("data"), new { contaId }));
    // Values are stored as invariant-culture text, e.g. "1234.56"; a pt-BR parse would misread the
    // dot.
    var saldo = filhotes.Sum(x => decimal.Parse(x.Valor, NumberStyles.Number, Inv));
    // Of several declaration rows the latest date wins; ISO dates compare correctly with ordinal
    // string order. With no rows the date falls back to today, but Suspeitas then skips the
    // account because the sum is zero.
    var data = filhotes.Select(x => x.Data).DefaultIfEmpty(_hojeIso).Max(StringComparer.Ordinal)!;
    return (saldo, data);
  }

  /// <summary>
  /// Poupanças do Itaú só com o saldo da declaração, cuja pessoa tem uma conta corrente do Itaú
  /// com linhas da aplicação automática.
  /// </summary>
  public IReadOnlyList<PoupancaSuspeita> Suspeitas()
  {
    var suspeitas = new List<PoupancaSuspeita>();
    foreach (var p in Lista(() => _c.Query<(long Id, string Nome, string Instituicao, long? Pessoa)>(@"
SELECT c.id, c.nome, c.instituicao, c.pessoa_id FROM conta c
 WHERE c.tipo='poupanca' AND c.ativa=1 AND c.arquivada_em IS NULL
   AND EXISTS (SELECT 1 FROM lancamento l WHERE l.conta_id=c.id AND l.origem_id IN (SELECT id FROM origem_import WHERE tipo='dirpf'))
   AND NOT EXISTS (SELECT 1 FROM lancamento l WHERE l.conta_id=c.id
                   AND (l.origem_id IS NULL OR l.origem_id NOT IN (SELECT id FROM origem_import WHERE tipo='dirpf')))
 ORDER BY c.nome")))
    {
      // Itaú na instituição ou no nome.
      if (!CaixinhasDaConta.EhDoItau(p.Instituicao) && !CaixinhasDaConta.EhDoItau(p.Nome)) continue;
      var alvo = Lista(() => _c.Query<(long Id, string Nome, string Instituicao, long N)>(@"
SELECT c.id, c.nome, c.instituicao,
       (SELECT count(*) FROM lancamento l WHERE l.conta_id=c.id
         AND (upper(l.descricao) LIKE '%APLIC AUT%' OR upper(l.descricao) LIKE '%AUT MAIS%')) AS n
  FROM conta c
 WHERE c.tipo='corrente' AND c.ativa=1 AND c.arquivada_em IS NULL
   AND COALESCE(c.pessoa_id,-1)=COALESCE(@pessoa,-1)
 ORDER BY n DESC, c.id", new { pessoa = p.Pessoa })).FirstOrDefault(x =>
      x.N > 0 && (CaixinhasDaConta.EhDoItau(x.Instituicao) || CaixinhasDaConta.EhDoItau(x.Nome) || DoItauPeloOf(x.Id)));
      // FirstOrDefault on a value tuple yields Id 0 when no current account qualifies, so 0 means
      // "no target".
      if (alvo.Id == 0) continue;
      var (saldo, data) = SaldoDaDeclaracao(p.Id);
      // A zero or negative declared balance leaves nothing to move, so the account is not offered.
      if (saldo <= 0) continue;
      var apl = AplicacaoAutomatica(alvo.Id, p.Pessoa);
      suspeitas.Add(new PoupancaSuspeita(p.Id, p.Nome, saldo, data, alvo.Id, alvo.Nome, (int)alvo.N, apl?.Id, apl?.Nome));
    }
    return suspeitas;
  }

  /// <summary>
  /// Primeiro pela rastreabilidade: a aplicação aparece no OFX como identificador próprio, e
  /// quem trocar de nome continua sendo ela. O nome é só o palpite para a rastreabilidade
  /// que ainda não viu essas linhas, e só vale com uma opção.
  /// </summary>
  private (long Id, string Nome)? AplicacaoAutomatica(long correnteId, long? pessoa)
  {
    var presas = Lista(() => _c.Query<(long Id, string Nome)>(@"
SELECT a.id, a.nome FROM of_vinculo v JOIN aplicacao_financeira a ON a.id = v.alvo_id
 WHERE v.tipo='aplicacao' AND v.id_externo LIKE 'of-auto:%' AND a.ativa=1
   AND EXISTS (SELECT 1 FROM mapeamento_import m WHERE m.conta_id=@correnteId
               AND m.chave_origem LIKE 'of:%'
               AND substr(m.chave_origem, instr(m.chave_origem, '|') + 1) = substr(v.id_externo, 9))", new { correnteId }));
    // An application reached through the OFX link wins over any name match, even when more than
    // one is found; the first row is taken as the query returns it.
    if (presas.Count > 0) return presas[0];
    // Da mesma pessoa, pelo nome, e só quando há uma.
    var autom = Lista(() => _c.Query<(long Id, string Nome)>(@"
SELECT a.id, a.nome FROM aplicacao_financeira a JOIN conta ct ON ct.id = a.conta_id
 WHERE a.ativa=1 AND ct.tipo='investimento'
   AND COALESCE(ct.pessoa_id,-1)=COALESCE(@pessoa,-1)
   AND lower(a.nome) LIKE '%autom%' ORDER BY a.id", new { pessoa }));
    // With zero or several name matches nothing is chosen, so Ligar creates a new application
    // rather than guessing between candidates.
    return autom.Count == 1 ? autom[0] : null;
  }

  private bool TemHistorico() => _c.ExecuteScalar<long>(
    "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='posicao_informada_hist'") > 0;

  /// <summary>A unidade é a poupança: ela é ligada à aplicação automática da conta corrente.</summary>
  public string Ligar(long poupancaId)
  {
    // Ligar re-runs the whole detection instead of trusting the caller, so an account already
    // linked (archived, with the closing entry) can't be linked twice.
    var s = Suspeitas().FirstOrDefault(x => x.Poupanca == poupancaId)
      ?? throw new InvalidOperationException(
        "Esta poupança não pode ser ligada aqui: ela precisa ser do Itaú, ter só o saldo da declaração "
        + "e a mesma pessoa ter uma conta corrente do Itaú com linhas da aplicação automática.");
    // The closing entry needs the opening-balance category; checking before the transaction avoids
    // a half-written link.
    var cat = _c.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo=@k", new { k = "V2-11-05-02" });
    if (cat == null)
      throw new InvalidOperationException("A categoria de saldo inicial não existe nesta base: atualize o BRABELIX.");

    // Every change below and the undo record are written in one atomic unit, so the record always
    // matches what was actually changed.
    var reg = Atomico.Executar<Registro>(_c, "ligar_poupanca_aplicacao_automatica", () =>
    {
      var reg = new Registro { Poupanca = s.Poupanca, Data = s.Data, Saldo = s.Saldo.ToString(Inv), FeitaEm = _hojeIso };
      if (s.Aplicacao is {} alvo)
      {
        reg.Aplicacao = alvo;
        // Saved before any change so Desfazer can restore the original opening date even when it
        // was not moved.
        reg.DataDaAplicacaoAntes = _c.ExecuteScalar<string>("SELECT data_aplicacao FROM aplicacao_financeira WHERE id=@alvo", new { alvo });
        if (TemHistorico())
        {
          reg.HistoricoAntes = _c.ExecuteScalar<string?>(
            "SELECT valor FROM posicao_informada_hist WHERE aplicacao_id=@alvo AND data=@d", new { alvo, d = s.Data });
          // INSERT OR REPLACE overwrites an existing position on the declaration date; the value
          // it held was read just above into HistoricoAntes so Desfazer can put it back.
          _c.Execute("INSERT OR REPLACE INTO posicao_informada_hist(aplicacao_id, data, valor) VALUES(@alvo, @d, @v)",
            new { alvo, d = s.Data, v = reg.Saldo });
        }
        // Se a aplicação abriu depois da data do saldo, a abertura dela volta para essa data.
        if (string.CompareOrdinal(reg.DataDaAplicacaoAntes, s.Data) > 0)
          _c.Execute("UPDATE aplicacao_financeira SET data_aplicacao=@d WHERE id=@alvo", new { alvo, d = s.Data });
      }
      else
      {
        // Sem aplicação automática cadastrada: nasce uma, na conta de aplicações da corrente.
        var contaApl = ContaDeAplicacoes(s.Corrente);
        reg.Aplicacao = new AplicacaoFinanceiraRepository(_c).Inserir(AplicacaoFinanceira.Nova("rf", "outro",
          "Aplicação automática · " + s.NomeDaCorrente.Trim(), s.Saldo, s.Data, "pos_cdi", contaId: contaApl)).Id;
        reg.Criada = true;
        PosicaoInformada.Registrar(_c, reg.Aplicacao, s.Saldo, s.Data);
      }
      // The closing entry is the negated declared balance on the declaration date, e.g. a 5,000.00
      // declaration gets -5,000.00, leaving the savings at zero that day.
      reg.Encerramento = new LancamentoRepository(_c).Inserir(Lancamento.Novo(s.Poupanca, s.Data, -s.Saldo,
        categoriaId: cat, descricao: DescricaoDoEncerramento)).Id;
      // Arquiva a conta e registra o período em conta_vida.
      _c.Execute("UPDATE conta SET ativa=0, arquivada_em=@hoje WHERE id=@id", new { id = s.Poupanca, hoje = _hojeIso });
      // The inserted conta_vida id is kept so Desfazer removes exactly this period and not others
      // of the same account.
      reg.Vida = _c.ExecuteScalar<long>("INSERT INTO conta_vida(conta_id, arquivada_em, reativada_em, criado_em) "
        + "VALUES(@id, @hoje, NULL, @agora); SELECT last_insert_rowid();",
        new { id = s.Poupanca, hoje = _hojeIso, agora = DateTimeOffset.UtcNow.ToString("O") });
      // The record is keyed by savings id, so Ligadas and Desfazer find it with the prefix plus
      // that id.
      new PreferenciaRepository(_c).Definir(PrefixoDoRegistro + s.Poupanca, JsonSerializer.Serialize(reg));
      return reg;
    });
    // Read after the transaction so the name shown is the one committed, including a newly created
    // application.
    var nomeDaAplicacao = _c.ExecuteScalar<string>("SELECT nome FROM aplicacao_financeira WHERE id=@id", new { id = reg!.Aplicacao });
    return $"«{s.NomeDaPoupanca}» foi ligada a «{nomeDaAplicacao ?? "a aplicação automática"}»: a aplicação automática abre "
      + $"{DataDoDominio.ParaTela(s.Data)} com {s.Saldo.ToString("N2", Br)}, o valor da declaração, e a poupança ficou em zero "
      + $"nesse dia e foi arquivada. «Desfazer» devolve as duas como estavam.";
  }

  /// <summary>
  /// A conta de aplicações da conta de origem («nome · aplicações»), da mesma pessoa; nasce se
  /// ainda não existir.
  /// </summary>
  private long ContaDeAplicacoes(long contaId)
  {
    // QuerySingle throws if the current account id no longer exists.
    var o = _c.QuerySingle<(string Nome, string Instituicao, long? Pessoa)>("SELECT nome AS Nome, instituicao AS Instituicao, pessoa_id AS Pessoa FROM conta WHERE id=@contaId", new { contaId });
    var nome = o.Nome.Trim() + " · aplicações";
    var existente = _c.QuerySingleOrDefault<long?>(
      "SELECT id FROM conta WHERE tipo='investimento' AND ativa=1 AND arquivada_em IS NULL "
      + "AND nome=@nome AND COALESCE(pessoa_id,-1)=COALESCE(@p,-1) ORDER BY id LIMIT 1", new { nome, p = o.Pessoa });
    // Reuses an active investment account with the exact "name · aplicações" name for the same
    // person, matching null person to null through COALESCE, before creating one.
    return existente ?? new ContaRepository(_c).Inserir(Conta.Nova(nome, "investimento", "BRL", o.Instituicao), o.Pessoa).Id;
  }

  /// <summary>Toda poupança ligada, pelos registros guardados nas preferências.</summary>
  public IReadOnlyList<PoupancaLigada> Ligadas()
  {
    var lista = new List<PoupancaLigada>();
    foreach (var raw in Lista(() => _c.Query<string>(
      "SELECT valor FROM preferencia WHERE chave LIKE @p ORDER BY chave", new { p = PrefixoDoRegistro + "%" })))
    {
      Registro? reg;
      // A corrupt record is skipped so one bad preference does not hide the other links.
      try { reg = JsonSerializer.Deserialize<Registro>(raw); }
      catch (JsonException) { continue; }
      if (reg is null) continue;
      lista.Add(new PoupancaLigada(reg.Poupanca,
        _c.ExecuteScalar<string>("SELECT nome FROM conta WHERE id=@id", new { id = reg.Poupanca }) ?? "poupança",
        reg.Aplicacao,
        _c.ExecuteScalar<string>("SELECT nome FROM aplicacao_financeira WHERE id=@id", new { id = reg.Aplicacao }) ?? "aplicação automática",
        decimal.Parse(reg.Saldo, Inv), reg.Data));
    }
    return lista;
  }

  /// <summary>
  /// Atômico como o ligar: a poupança volta com o saldo da declaração e a aplicação fica como
  /// estava antes da ligação.
  /// </summary>
  public string Desfazer(long poupancaId)
  {
    var chave = PrefixoDoRegistro + poupancaId;
    var raw = new PreferenciaRepository(_c).Obter(chave)
      ?? throw new InvalidOperationException("Esta ligação não está registrada: não há o que desfazer.");
    var reg = JsonSerializer.Deserialize<Registro>(raw)
      ?? throw new InvalidOperationException("O registro desta ligação não pôde ser lido.");
    Atomico.Executar(_c, "desfazer_poupanca_aplicacao_automatica", () =>
    {
      // The entry is deleted only if it still belongs to the savings and is not part of a
      // transfer, so a reused or altered id is left alone.
      _c.Execute("DELETE FROM lancamento WHERE id=@id AND conta_id=@conta AND transferencia_id IS NULL",
        new { id = reg.Encerramento, conta = reg.Poupanca });
      _c.Execute("UPDATE conta SET ativa=1, arquivada_em=NULL WHERE id=@id", new { id = reg.Poupanca });
      if (reg.Vida is {} vida) _c.Execute("DELETE FROM conta_vida WHERE id=@vida", new { vida });
      var mexeu = TemHistorico();
      if (reg.Criada)
      {
        // Se o usuário já mexeu na aplicação (evento ou vínculo de OFX), ela não some mais.
        var mexida = _c.ExecuteScalar<long>("SELECT count(*) FROM evento_aplicacao WHERE aplicacao_id=@a", new { a = reg.Aplicacao }) > 0
          || _c.ExecuteScalar<long>("SELECT count(*) FROM of_vinculo WHERE alvo_id=@a AND tipo='aplicacao'", new { a = reg.Aplicacao }) > 0;
        // A created application that already has events or OFX links is kept, with its history, to
        // avoid losing the user's later work.
        if (!mexida)
        {
          // Only touch posicao_informada_hist when the table exists; bases without it skip the
          // history on both ligar and desfazer.
          if (mexeu) _c.Execute("DELETE FROM posicao_informada_hist WHERE aplicacao_id=@a", new { a = reg.Aplicacao });
          _c.Execute("DELETE FROM aplicacao_financeira WHERE id=@a", new { a = reg.Aplicacao });
        }
      }
      else if (mexeu)
      {
        // HistoricoAntes is only filled for an existing application, so a null here means the date
        // had no position before and the row written by Ligar is deleted instead.
        if (reg.HistoricoAntes is {} antes) _c.Execute(
          "UPDATE posicao_informada_hist SET valor=@antes WHERE aplicacao_id=@a AND data=@d",
          new { antes, a = reg.Aplicacao, d = reg.Data });
        else if (!reg.Criada) _c.Execute("DELETE FROM posicao_informada_hist WHERE aplicacao_id=@a AND data=@d",
          new { a = reg.Aplicacao, d = reg.Data });
      }
      // The opening date is restored whether or not Ligar moved it, since the earlier value was
      // recorded in both cases.
      if (reg.DataDaAplicacaoAntes is {} d0) _c.Execute(
        "UPDATE aplicacao_financeira SET data_aplicacao=@d0 WHERE id=@a", new { d0, a = reg.Aplicacao });
      // Removing the record last, inside the transaction, means a failed undo keeps it and can be
      // retried.
      _c.Execute("DELETE FROM preferencia WHERE chave=@chave", new { chave });
      return 0;
    });
    var nome = _c.ExecuteScalar<string>("SELECT nome FROM conta WHERE id=@id", new { id = reg.Poupanca }) ?? "a poupança";
    return $"Ligação desfeita: «{nome}» voltou com o saldo da declaração, e a aplicação automática ficou como antes.";
  }

  private readonly SqliteConnection _c;
  private readonly string _hojeIso;
  private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
  private static readonly CultureInfo Br = new("pt-BR");

  /// <summary>O que a ligação mudou, para o «Desfazer» devolver.</summary>
  private sealed class Registro
  {
    public long Poupanca { get; set; }
    public long Aplicacao { get; set; }
    public bool Criada { get; set; }
    public string Data { get; set; } = "";
    public string Saldo { get; set; } = "";
    public string FeitaEm { get; set; } = "";
    public string? DataDaAplicacaoAntes { get; set; }
    public string? HistoricoAntes { get; set; }
    public long Encerramento { get; set; }
    public long? Vida { get; set; }
  }
}

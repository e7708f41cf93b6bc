/*
 * Builds, for one Open Finance connection, the table of incoming accounts and the table of
 * incoming investments, each row with a suggested destination among the active accounts stored in
 * SQLite. MontarEncontradas loads people, active accounts and already-linked account ids once,
 * then for each incoming account either skips it, links it on its own, or reuses or creates a row,
 * asking MesmaContaNoBrabelix whether it duplicates an account already here.
 * MontarInvestimentosEncontrados reads the account rows to set NaTabela, so it reflects whatever
 * MontarEncontradas last left. Both reconcile their observable collection in place and then
 * notify.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Import;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// A tela «Open Finance»: o que veio das instituições pela conexão, e o que fazer com cada coisa.
/// </summary>
public sealed partial class OpenFinanceViewModel : ViewModelBase
{
    /// <summary>A mesma conta, já no BRABELIX, que esta conta do Open Finance pareceria ser — ou <c>null</c>.</summary>
    public MesmaContaAchada? MesmaContaNoBrabelix(ConexaoOfVM item, ContaOfVM conta)
    {
        // Keeps only the digits of the number: "1234-5678" becomes "12345678", so a card reads "o
        // mesmo final 5678"; with fewer than four digits the generic phrase is used.
        string dig = string.IsNullOrEmpty(conta.Numero) ? "" : new string(conta.Numero.Where(char.IsDigit).ToArray());
        string mesmo = conta.EhCartao
            ? (dig.Length >= 4 ? $"o mesmo final {dig[^4..]}" : "o mesmo final")
            : "o mesmo número";

        // Só o que existe — uma ponta quebrada salta.
        string? NomeDaConta(long id) => _conn.QueryFirstOrDefault<string>(
            "SELECT nome FROM conta WHERE id=@id AND ativa=1 AND arquivada_em IS NULL", new { id });

        // A mesma conta, mandada também por outra conexão e já ligada a uma conta daqui.
        foreach (var outra in Itens.Where(i => i != item))
            foreach (var linha in outra.Linhas)
            {
                if (linha.Conta is not { } oco) continue;
                // The other connection's account must share both the number at the institution and
                // the currency.
                if (!MesmoNumeroNaInstituicao(conta, oco) || !MesmaMoeda(conta.Moeda, oco.Moeda)) continue;
                // Subtypes block the match only when both are present and differ ignoring case; a
                // missing subtype on either side lets it through.
                if (!string.IsNullOrEmpty(oco.Subtipo) && !string.IsNullOrEmpty(conta.Subtipo)
                    && !string.Equals(oco.Subtipo, conta.Subtipo, System.StringComparison.OrdinalIgnoreCase)) continue;
                // Returns the first match, in Itens order, whose remembered link points to an
                // account in the same currency that is still active and unarchived; a stale link
                // falls through to the next line.
                if (Importacao.ContaLembradaDe(ChaveDe(outra, oco)) is { } liga
                    && MesmaMoeda(MoedaDaConta(_conn, liga), conta.Moeda)
                    && NomeDaConta(liga) is { } no)
                    return new MesmaContaAchada(liga, no,
                        $"A instituição manda {(conta.EhCartao ? "este cartão" : "esta conta")} também pela conexão " +
                        $"«{outra.Conector}», com {mesmo}, e {(conta.EhCartao ? "ele" : "ela")} já " +
                        $"entra em «{no}»",
                        EntradaDaConta.DeQuem(_conn, liga));
            }

        // O número decide; a conta achada tem de ser da mesma instituição.
        if (ContaComOMesmoNumero(_conn, conta) is { } daAbrir)
        {
            // Limited to active, unarchived accounts, so an inactive id leaves Nome null and no
            // suggestion is made.
            var nome = _conn.QueryFirstOrDefault<(string? Nome, string? Instituicao)>(
                "SELECT nome AS Nome, instituicao AS Instituicao FROM conta WHERE id=@id AND ativa=1 AND arquivada_em IS NULL", new { id = daAbrir });
            if (nome.Nome is not null
                && (MesmaInstituicao(nome.Instituicao, item.Conector) || DaMesmaInstituicao(nome.Nome, item.Conector)))
            {
                // Extracts the connector from keys shaped "of:<connector>|…": "of:abc|123" gives
                // "abc"; a key whose '|' is at index 3 or earlier gives "" and is dropped.
                var daConexao = _conn.Query<string>(
                        "SELECT chave_origem FROM mapeamento_import WHERE conta_id=@id AND chave_origem LIKE 'of:%'",
                        new { id = daAbrir })
                    .Select(k => { int p = k.IndexOf('|'); return p > 3 ? k[3..p] : ""; })
                    .Where(k => k.Length > 0).Distinct().ToList();
                // The account already receives data from this same connection, so there is nothing
                // to ask; a null connector is compared as "".
                if (daConexao.Contains(item.Conector ?? "")) return null;
                return new MesmaContaAchada(daAbrir, nome.Nome,
                    daConexao.Count > 0
                        ? $"{(conta.EhCartao ? "Ele" : "Ela")} tem {mesmo} de «{nome.Nome}», que já entra pela conexão «{daConexao[0]}»"
                        : $"{(conta.EhCartao ? "Ele" : "Ela")} tem {mesmo} de «{nome.Nome}», da mesma instituição, que já está no BRABELIX (veio de extrato, de PDF ou da declaração)",
                    EntradaDaConta.DeQuem(_conn, daAbrir));
            }
        }
        // Neither another connection nor the shared number found an account here.
        return null;
    }

    /// <summary>
    /// Rebuilds the account table of a connection while keeping rows, and their choices, that
    /// already exist for the same key.
    /// </summary>
    private void MontarEncontradas(ConexaoOfVM item)
    {
        // A que a tela já tem tem de ficar do mesmo jeito.
        var tenho = item.ContasEncontradas.ToDictionary(e => ChaveDe(item, e.Conta), e => e);
        var agora = new List<ContaEncontradaVM>();
        var pessoas = _conn.Query<(long, string)>(
                "SELECT id, nome FROM pessoa WHERE estado_ciclo='ativa' ORDER BY nome")
            .Select(p => new PessoaEncontrada(p.Item1, p.Item2)).ToList();
        long? daConexao = PessoaDaConexao(item);
        // (id, nome, tipo, da-quem, pessoa_id, moeda, instituicao)
        var daq = _conn.Query<(long Id, string Nome, string Tipo, string? DeQuem, long? PessoaId, string Moeda, string? Instituicao)>(
                "SELECT c.id, c.nome, c.tipo, p.nome, c.pessoa_id, c.moeda, c.instituicao " +
                "FROM conta c LEFT JOIN pessoa p ON p.id = c.pessoa_id " +
                "WHERE c.ativa=1 AND c.arquivada_em IS NULL ORDER BY c.nome")
            .ToList();
        // Every account already fed by any Open Finance key; it grows during the loop, so a later
        // account in the same pass sees links made earlier.
        var jaLigadas = _conn.Query<long>(
                "SELECT conta_id FROM mapeamento_import WHERE chave_origem LIKE 'of:%'")
            .ToHashSet();
        // Ids suggested or linked on their own in this pass, handed to LigarSozinha.
        var sugeridas = new HashSet<long>();

        bool DaInstituicao(string nomeConta, string? instituicaoConta)
            => MesmaInstituicao(instituicaoConta, item.Conector) || DaMesmaInstituicao(nomeConta, item.Conector);

        // Ignored lines and lines without an account never reach the table.
        foreach (var l in item.Linhas.Where(l => l.Conta is not null && !l.Ignorada))
        {
            var conta = l.Conta!;
            // An account the import already remembers goes straight in and is not listed.
            if (Importacao.ContaLembradaDe(ChaveDe(item, conta)) != null) continue;

            string instituicao = $"{item.Conector} · {conta.Nome}";
            var opcoes = new List<DestinoEncontrado>();
            // Option order: same currency and institution, then same currency elsewhere, then
            // other-currency accounts of this institution shown disabled, then create and skip;
            // other-currency accounts of other institutions are not offered.
            opcoes.AddRange(daq.Where(c => MesmaMoeda(c.Moeda, conta.Moeda) && DaInstituicao(c.Nome, c.Instituicao))
                .Select(c => DestinoPara(c, null)));
            opcoes.AddRange(daq.Where(c => MesmaMoeda(c.Moeda, conta.Moeda) && !DaInstituicao(c.Nome, c.Instituicao))
                .Select(c => DestinoPara(c, "")));
            opcoes.AddRange(daq.Where(c => !MesmaMoeda(c.Moeda, conta.Moeda) && DaInstituicao(c.Nome, c.Instituicao)).Select(
                c => new DestinoEncontrado($"«{c.Nome}» · {MoedaNormal(c.Moeda)}", c.Id) { Habilitada = false, Nota = "em outra moeda: não pode receber" }));
            opcoes.Add(new DestinoEncontrado($"Criar e ligar uma conta nova {EmMoeda(conta.Moeda)}", null, Criar: true));
            opcoes.Add(new DestinoEncontrado("Não trazer", null, Ignorar: true) { Nota = "fica de fora; dá para trazer depois, por esta mesma tela" });

            // Without its own document, the account borrows the first document found on any line
            // of this connection.
            string? doc = conta.Documento ?? item.Linhas.Select(x => x.Conta?.Documento).FirstOrDefault(x => x is not null);
            long? donoPeloDoc = DonoPeloDocumento(_conn, doc);
            long? dono = donoPeloDoc ?? daConexao;

            // With no owner from the document any account passes; otherwise its person must match,
            // e.g. owner 7 accepts pessoa_id 7 and rejects null.
            bool DoDono(long? pessoaId) => !donoPeloDoc.HasValue || pessoaId == donoPeloDoc;

            long? cn = ContaComOMesmoNumero(_conn, conta);
            DestinoEncontrado? ligar = null;
            // If the same-number account is not in daq, FirstOrDefault yields a default tuple and
            // no option matches, so ligar stays null.
            if (cn is { } mesmoNumero && DoDono(daq.FirstOrDefault(c => c.Id == mesmoNumero).PessoaId))
                ligar = opcoes.FirstOrDefault(o => o.ContaId == mesmoNumero);
            if (ligar is null)
            {
                // Fallback suggestion only when exactly one account shares currency, card-or-not
                // type, institution and owner; zero or two leave it empty.
                var candidatas = daq.Where(c => MesmaMoeda(c.Moeda, conta.Moeda)
                        && (conta.EhCartao == (c.Tipo == TipoConta.Cartao))
                        && DaInstituicao(c.Nome, c.Instituicao)
                        && DoDono(c.PessoaId))
                    .Select(c => c.Id).ToList();
                if (candidatas.Count == 1)
                    ligar = opcoes.FirstOrDefault(o => o.ContaId == candidatas[0]);
            }

            if (LigarSozinha(item, conta, daq.Select(c => (c.Id, c.PessoaId)).ToList(), jaLigadas, sugeridas, DoDono) is { } sozinha)
            {
                // Recorded in both sets so later accounts in this pass do not take the same
                // destination.
                sugeridas.Add(sozinha.Item1);
                jaLigadas.Add(sozinha.Item1);
                item.LigadasSozinhas.Add(
                    $"«{conta.Nome}» entra em «{sozinha.Item2}»{sozinha.Item3}, como você escolheu ao criar a conta");
                item.NotificarLigadasSozinhas();
                continue;   // sai da tabela — entra sozinha, do jeito que foi escolhido antes
            }

            if (ligar?.ContaId is { } sugerida) sugeridas.Add(sugerida);

            // A reused row keeps its earlier choice and reasons, with only line and account
            // refreshed; a new row gets CnpjSemEmpresa when a 14-character document matches no
            // person, and a reason saying whether the suggestion came from the number or from the
            // single candidate.
            if (tenho.TryGetValue(ChaveDe(item, conta), out var jaEsta))
                { jaEsta.Linha = l; jaEsta.Conta = conta; agora.Add(jaEsta); }     // mantém a escolha
            else
                agora.Add(new ContaEncontradaVM(l, conta, instituicao, opcoes, pessoas,
                    pessoas.FirstOrDefault(p => p.Id == dono), ligar)
                    { CnpjSemEmpresa = (doc is { Length: 14 } && donoPeloDoc is null) ? doc : null,
                      PorQueSugerida = ligar?.ContaId is { } ligada
                        ? ligada == cn ? "o mesmo número e a mesma moeda"
                        : "a única conta desta instituição nesta moeda, do mesmo tipo" : null,
                      Oculta = Oculta(ChaveDe(item, conta)) });
            // The line itself stops offering actions and points the user to the table.
            l.Acao = null;
            l.PodeIgnorar = false;
            l.LigadoA = "confirme no quadro acima";
            // agora[^1] is the row just added or reused for this account.
            agora[^1].PerguntarSeEAMesma(MesmaContaNoBrabelix(item, conta));
        }

        int contas = agora.Count(e => !e.Conta.EhCartao), cartoes = agora.Count(e => e.Conta.EhCartao);
        // Only the first row of each kind gets a header: [conta, cartão, conta] gives "Contas
        // (2)", "Cartões (1)", then null.
        for (int i = 0; i < agora.Count; i++)
            agora[i].SecaoNaTabela = i == agora.FindIndex(e => e.Conta.EhCartao == agora[i].Conta.EhCartao)
                ? agora[i].Conta.EhCartao ? $"Cartões ({cartoes})" : $"Contas ({contas})" : null;

        // Só troca o que de fato mudou: a tabela não cintila a cada carga.
        for (int k = item.ContasEncontradas.Count - 1; k >= 0; k--)
            if (!agora.Contains(item.ContasEncontradas[k])) item.ContasEncontradas.RemoveAt(k);
        // After removals, each row is inserted or moved to position i; earlier positions already
        // match agora, so the final order equals agora.
        for (int i = 0; i < agora.Count; i++)
        {
            int j = item.ContasEncontradas.IndexOf(agora[i]);
            if (j < 0) item.ContasEncontradas.Insert(i, agora[i]);
            else if (j != i) item.ContasEncontradas.Move(j, i);
        }
        item.NotificarEncontradas();
    }

    /// <summary>Se o investimento desta linha vai para a tabela.</summary>
    public static bool VaiParaATabela(LinhaDoPainelVM l)
    {
        // Unlinked investments go in when registering or linking to a declaration, or when
        // variable income asks for movements; linked BRL fixed income goes in only if some
        // declaration is possible; everything else stays out.
        if (l.Investimento is not { } inv || l.Ignorada) return false;
        if (inv.AlvoId == null && (l.Acao == AcaoRegistrar || l.Acao == AcaoLigarADeclaracao)) return true;
        if (inv.AlvoId == null && inv.EhRendaVariavel && inv.PedeMovimentos) return true;
        if (inv.AlvoId != null && !inv.EhRendaVariavel && inv.Moeda == "BRL") return inv.DeclaracoesPossiveis.Count > 0;
        return false;
    }

    #region O investimento que chegou via Open Finance

    /// <summary>
    /// Hidden only when the preference under PrefixoOculta plus the key is exactly "1"; a SQLite
    /// error counts as not hidden.
    /// </summary>
    private bool Oculta(string chave)
    {
        try { return new BRABELIX.Data.Repositories.PreferenciaRepository(_conn).Obter(PrefixoOculta + chave) == "1"; }
        catch (SqliteException) { return false; }
    }

    /// <summary>
    /// Os investimentos da conexão que vão para a tabela, numa só seção com a contagem.
    /// </summary>
    private void MontarInvestimentosEncontrados(ConexaoOfVM item)
    {
        // Depends on ContasEncontradas being current for this connection.
        foreach (var l in item.Linhas.Where(l => l.Conta is not null))
            l.NaTabela = item.ContasEncontradas.Any(e => e.Linha == l);
        var tenho = item.InvestimentosEncontrados.ToDictionary(e => e.Chave, e => e, System.StringComparer.Ordinal);
        var agora = new List<InvestimentoEncontradoVM>();
        // Owner and caixinha names load lazily, only when a new row is needed; soDono is separate
        // because the owner may legitimately be null.
        long? dono = null;
        bool soDono = false;
        IReadOnlyList<string>? daRede = null;
        foreach (var l in item.Linhas.Where(l => l.Investimento is not null))
        {
            var inv = l.Investimento!;
            bool nova = VaiParaATabela(l);
            l.NaTabela = nova;
            if (!nova) continue;
            // A row already shown is reread and kept instead of rebuilt.
            if (tenho.TryGetValue(l.Chave, out var ela)) { ela.Reler(l, inv); agora.Add(ela); continue; }
            if (!soDono) { dono = PessoaDaConexao(item); soDono = true; }
            daRede ??= NomesDeCaixinha;
            // The currency is passed only when the JSON states one; otherwise the row gets null.
            bool moedaInformada = BRABELIX.App.Services.CarteiraDoOpenFinance.MoedaInformada(inv.Json);
            var lugar = BRABELIX.App.Services.CarteiraDoOpenFinance.Lugar(inv.Json);
            // Destinations are built through a callback per chosen currency, reusing the owner
            // captured here.
            agora.Add(new InvestimentoEncontradoVM(l, inv, moeda => MontarDestinos(item, l, inv, moeda, dono),
                    daRede, moedaInformada ? inv.Moeda : null)
                { PedeLocal = lugar.Perguntar,
                  LocalDito = lugar.Perguntar ? LocalLembrado(l.Chave) : lugar.Lugar,
                  NotaDoLocal = lugar.Nota,
                  Oculta = Oculta(l.Chave) });
        }
        // Uma só seção, com a contagem na primeira linha.
        if (agora.Count > 0) agora[0].SecaoNaTabela = $"Investimentos ({agora.Count})";
        // Clears headers that reused rows may still carry from an earlier build.
        for (int i = 1; i < agora.Count; i++) agora[i].SecaoNaTabela = null;
        // Same in-place reconciliation as the account table.
        for (int i = item.InvestimentosEncontrados.Count - 1; i >= 0; i--)
            if (!agora.Contains(item.InvestimentosEncontrados[i])) item.InvestimentosEncontrados.RemoveAt(i);
        for (int i = 0; i < agora.Count; i++)
        {
            int j = item.InvestimentosEncontrados.IndexOf(agora[i]);
            if (j < 0) item.InvestimentosEncontrados.Insert(i, agora[i]);
            else if (j != i) item.InvestimentosEncontrados.Move(j, i);
        }
        item.NotificarEncontradas();
    }

    /// <summary>O lugar que o usuário respondeu para esta aplicação.</summary>
    private string? LocalLembrado(string chave)
    {
        // Returns null when the preference is absent or SQLite fails.
        try { return new BRABELIX.Data.Repositories.PreferenciaRepository(_conn).Obter(PrefixoLocal + chave); }
        catch (SqliteException) { return null; }
    }
    #endregion
}

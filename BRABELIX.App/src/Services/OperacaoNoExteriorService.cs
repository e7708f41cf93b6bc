using System;
using System.Linq;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O aporte/alienação num ativo do exterior, e a perna do dinheiro na conta — feitos juntos. O evento no
/// exterior sai apoiado na cotação oficial da data (PTAX venda), e na conta sai a perna do mesmo valor —
/// amarradas uma à outra, de modo que o extrato depois <b>reconhece</b> a linha por data + valor e não a
/// duplica. Sem PTAX na base da data o registro recusa e diz para buscá-la (nada é gravado).
/// </summary>
public sealed class OperacaoNoExteriorService
{
    private readonly SqliteConnection _conn;
    private readonly PernaDoDinheiroService _perna;

    /// <summary>A perna do dinheiro pode vir de fora (compartilhada); sem ela, cria-se uma sobre a mesma
    /// conexão.</summary>
    public OperacaoNoExteriorService(SqliteConnection conn, PernaDoDinheiroService? linhaDoDinheiro = null)
    {
        _conn = conn;
        _perna = linhaDoDinheiro ?? new PernaDoDinheiroService(conn);
    }

    /// <returns>A vela do que se fez. Sem PTAX oficial da data, ou numa venda acima da posição conhecida,
    /// recusa-se com a sua vela — nada é gravado.</returns>
    public string Registrar(string tipo, string ticker, string iso, decimal q, decimal p, decimal c,
        Conta conta, string moeda, System.Globalization.CultureInfo br)
    {
        var cotacoes = new CotacaoLocalRepository(_conn);
        var ptax = cotacoes.Oficial(moeda, iso);
        // The fiscal value rests only on a quotation from Bacen; any other source counts as
        // missing, and the method returns before anything is written.
        if (ptax is null || !ProvedorCanonico.AceitaNoFiscal(ptax, "Bacen"))
            return $"Sem PTAX de venda de {moeda} em {DataDoDominio.ParaTela(iso)} na base: busque-a em IRPF › Bens e renda no exterior (Buscar PTAX) e registre de novo. Nada foi gravado.";

        var aplicacoes = new AplicacaoExteriorRepository(_conn);
        var eventos = new EventoExteriorRepository(_conn);
        var jaExistia = aplicacoes.Listar().FirstOrDefault(a =>
            string.Equals(a.Ticker, ticker, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.Moeda, moeda, StringComparison.OrdinalIgnoreCase));
        // A posição é a do razão: uma venda que a deixaria a descoberto é recusada.
        var posicao = jaExistia is null ? 0m : _perna.PosicaoNoExterior(jaExistia.Id);
        // The 0.00001 tolerance lets a sale equal to the position pass despite residues from
        // fractional quantities; "venda" is the only tipo checked against the holding.
        if (tipo == "venda" && q > posicao + 0.00001m)
            return $"Você está vendendo {q.ToString("0.########", br)} {ticker} e a posição conhecida no exterior é {posicao.ToString("0.########", br)} — registre as compras (ou importe o extrato da corretora) antes. Nada foi gravado.";
        // The owner of the new asset follows the account's owner; a null pessoa_id is carried
        // through unchanged.
        long? pessoaId = _conn.ExecuteScalar<long?>(
            "SELECT pessoa_id FROM conta WHERE id=@id", new { id = conta.Id });
        // An existing asset is matched by ticker and currency, ignoring case, so a repeated ticker
        // in the same currency reuses the same asset instead of creating a second one.
        var ativo = jaExistia ?? aplicacoes.Inserir(AplicacaoExterior.Nova(
            $"{ticker} ({conta.Nome})", moeda, "acao", "Estados Unidos", pessoaId) with { Ticker = ticker });

        // Costs lower the proceeds of a sale and raise the cost of a purchase: q=10, p=5, c=1
        // gives 49 on a sale and 51 on a purchase, rounded to cents before conversion.
        var brl = tipo == "venda" ? Math.Round(q * p - c, 2, MidpointRounding.AwayFromZero)
                                  : Math.Round(q * p + c, 2, MidpointRounding.AwayFromZero);
        // The BRL figure is rounded again after applying PTAX, so 49.00 × 5.1234 = 251.0466 is
        // stored as 251.05.
        var emReais = Math.Round(brl * ptax.Valor, 2, MidpointRounding.AwayFromZero);
        var evento = eventos.Inserir(EventoExterior.Novo(ativo.Id,
            tipo == "venda" ? "alienacao" : "aporte",
            iso, brl, ptax.Valor, emReais, quantidade: q));

        // The account leg carries the opposite sign to the asset flow: a sale brings money in (+),
        // a purchase takes it out (−).
        var perna = _perna.Garantir(conta.Id, iso, tipo == "venda" ? brl : -brl,
            PernaDoDinheiroService.DescricaoDaPerna(tipo, q, ticker, p, moeda));
        // Tying the event to the entry lets the statement recognise the line later by date and
        // value rather than counting it twice.
        _perna.AmarrarEventoExterior(evento.Id, perna.LancamentoId);

        return $"{(tipo == "venda" ? "Alienação" : "Aporte")} no exterior: {q.ToString("0.########", br)} {ticker} a {p.ToString("N2", br)} {moeda} em {DataDoDominio.ParaTela(iso)} " +
               $"(PTAX venda {ptax.Valor.ToString("N4", br)} → {emReais.ToString("N2", br)} BRL), em IRPF › Bens e renda no exterior. " +
               VozDaPerna(perna, moeda, conta.Nome, br);
    }

    /// <summary>
    /// O registro na <b>aplicação</b>: aporte/alienação num ativo do exterior (a existente ou uma nova com
    /// <paramref name="nomeDaNova"/>) ou um rendimento. A PTAX vem da oficial da data; sem ela a operação é
    /// <b>recusada, sem gravar nada</b>. A venda passa pela posição do razão: acima do que se tem é recusada.
    ///
    /// <para><paramref name="valorNaMoeda"/> é o |valor| na <b>moeda do ativo</b>; em <paramref name="tipo"/>
    /// "rendimento", o evento vai <b>sem unidades</b> (não altera a posição) e sem perna na conta.</para></summary>
    /// <returns>A vela + o Id da aplicação (a de pronto, ou a recém-criada).</returns>
    public (string Confirmacao, long? AplicacaoId) RegistrarNaAplicacao(long? aplicacaoId, string nomeDaNova,
        string tipo, string iso, decimal q, decimal valorNaMoeda, Conta conta, string moeda,
        System.Globalization.CultureInfo br)
    {
        var ptax = new CotacaoLocalRepository(_conn).Oficial(moeda, iso);
        if (ptax is null || !ProvedorCanonico.AceitaNoFiscal(ptax, "Bacen"))
            return ($"Sem PTAX de venda de {moeda} em {DataDoDominio.ParaTela(iso)} na base: busque-a em IRPF › Bens e renda no exterior (Buscar PTAX) e registre de novo. Nada foi gravado.", aplicacaoId);

        var aplicacoes = new AplicacaoExteriorRepository(_conn);
        var eventos = new EventoExteriorRepository(_conn);
        // A posição é a do razão: uma venda que a deixaria a descoberto é recusada.
        var posicao = aplicacaoId is { } possuida ? _perna.PosicaoNoExterior(possuida) : 0m;
        if (tipo == "venda" && q > posicao + 0.00001m)
            return ($"Você está vendendo {q.ToString("0.########", br)} unidades e a posição conhecida no exterior é {posicao.ToString("0.########", br)} — registre as compras antes. Nada foi gravado.", aplicacaoId);
        long? pessoaId = _conn.ExecuteScalar<long?>(
            "SELECT pessoa_id FROM conta WHERE id=@id", new { id = conta.Id });
        // The new application is created only after both refusals, so a refused call never leaves
        // an empty asset behind.
        var ativoId = aplicacaoId ?? aplicacoes.Inserir(AplicacaoExterior.Nova(nomeDaNova, moeda, pessoaId: pessoaId)).Id;

        // The sign of valorNaMoeda is discarded; the direction comes only from tipo.
        var valor = Math.Round(Math.Abs(valorNaMoeda), 2, MidpointRounding.AwayFromZero);
        var emReais = Math.Round(valor * ptax.Valor, 2, MidpointRounding.AwayFromZero);

        // Income adds no units and no account leg, so it never changes the position and is
        // returned before any tie is made.
        if (tipo == "rendimento") // sem unidades e sem perna na conta
        {
            eventos.Inserir(EventoExterior.Novo(ativoId, "rendimento", iso, valor, ptax.Valor, emReais));
            return ($"Rendimento no exterior: {valor.ToString("N2", br)} {moeda} em {DataDoDominio.ParaTela(iso)} " +
                   $"(PTAX venda {ptax.Valor.ToString("N4", br)} → {emReais.ToString("N2", br)} BRL).", ativoId);
        }
        var evento = eventos.Inserir(EventoExterior.Novo(ativoId,
            tipo == "venda" ? "alienacao" : "aporte",
            iso, valor, ptax.Valor, emReais, quantidade: q));

        var perna = _perna.Garantir(conta.Id, iso, tipo == "venda" ? valor : -valor,
            $"{(tipo == "venda" ? "Resgate" : "Aplicação")} de {q.ToString("0.########", br)} unid. {nomeDaNova} a {(q == 0m ? 0m : valor / q).ToString("N2", br)} {moeda}");
        _perna.AmarrarEventoExterior(evento.Id, perna.LancamentoId);

        return ($"{(tipo == "venda" ? "Alienação" : "Aporte")} no exterior: {q.ToString("0.########", br)} unid. por {valor.ToString("N2", br)} {moeda} em {DataDoDominio.ParaTela(iso)} " +
               $"(PTAX venda {ptax.Valor.ToString("N4", br)} → {emReais.ToString("N2", br)} BRL), em IRPF › Bens e renda no exterior. " +
               VozDaPerna(perna, moeda, conta.Nome, br), ativoId);
    }

    /// <summary>A nota da perna do dinheiro para quem chamou: se a linha já estava no extrato e foi amarrada,
    /// ou se foi lançada agora.</summary>
    public static string VozDaPerna(PernaGarantida linhaDoDinheiro, string moeda, string conta,
        System.Globalization.CultureInfo br)
    {
        // When the line already existed its signed value is shown; otherwise the absolute value is
        // shown and the sign only chooses "saiu de" or "entrou em".
        return linhaDoDinheiro.JaExistia
            ? $"O dinheiro ({linhaDoDinheiro.Valor.ToString("N2", br)} {moeda}) já estava no extrato de «{conta}» em {DataDoDominio.ParaTela(linhaDoDinheiro.DataIso)}: a linha foi amarrada à operação, sem contar duas vezes."
            : $"O dinheiro ({Math.Abs(linhaDoDinheiro.Valor).ToString("N2", br)} {moeda}) {(linhaDoDinheiro.Valor < 0m ? "saiu de" : "entrou em")} «{conta}», amarrado à operação; se o extrato trouxer essa linha, ela é reconhecida pela data e pelo valor.";
    }
}

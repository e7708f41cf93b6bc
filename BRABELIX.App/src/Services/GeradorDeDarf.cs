using System.Globalization;
using BRABELIX.Contracts;
using BRABELIX.Data.Repositories;
using BRABELIX.Motores;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O DARF de uma apuração: um por tributo, competência, contribuinte e (no ganho de capital) bem.
/// Preparar de novo reconcilia o DARF do recorte em vez de criar outro; um DARF pago é fato e nunca
/// muda — a diferença só é dita. Cada método devolve a frase do que fez, para a tela juntar ao aviso.
/// </summary>
public sealed class GeradorDeDarf
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    private readonly DarfRepository _darf;

    public GeradorDeDarf(DarfRepository darf) => _darf = darf;
    public GeradorDeDarf(SqliteConnection conn) : this(new DarfRepository(conn)) { }

    /// <summary>Onde ficam os DARFs, no menu.</summary>
    public const string PortaDosDarfs = "IRPF › DARFs";

    /// <summary>O código de receita do tributo: 6015, 4600 ou 0190.</summary>
    public static string CodigoDe(M13Codigo tributo) => tributo switch
    {
        M13Codigo.rv_6015 => "6015",
        M13Codigo.carne_0190 => "0190",
        M13Codigo.cripto_4600 or M13Codigo.gcap_4600 => "4600",
        _ => throw new ArgumentOutOfRangeException(nameof(tributo), tributo, "Tributo sem DARF."),
    };

    /// <summary>O nome do tributo, como as telas o escrevem.</summary>
    public static string NomeDe(M13Codigo tributo) => tributo switch
    {
        M13Codigo.rv_6015 => "Renda variável",
        M13Codigo.carne_0190 => "Carnê-leão",
        M13Codigo.cripto_4600 => "Criptoativos",
        M13Codigo.gcap_4600 => "Ganho de capital",
        _ => throw new ArgumentOutOfRangeException(nameof(tributo), tributo, "Tributo sem nome."),
    };

    /// <summary>A tela onde o tributo se apura e se grava, no menu.</summary>
    public static string PortaDoTributo(M13Codigo tributo) => tributo switch
    {
        M13Codigo.rv_6015 => "Investimentos › Apuração de renda variável",
        M13Codigo.carne_0190 => "IRPF › Carnê-leão",
        M13Codigo.cripto_4600 => "IRPF › Apuração de cripto",
        M13Codigo.gcap_4600 => "IRPF › Ganho de capital",
        _ => throw new ArgumentOutOfRangeException(nameof(tributo), tributo, "Tributo sem tela."),
    };

    /// <summary>
    /// O tributo do DARF: a coluna <c>tributo</c> quando gravada; senão o mapeamento da M059
    /// (6015 → renda variável, 0190 → carnê-leão, 4600 → cripto). Outro código não se classifica.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">O DARF é de um código que o M13 não classifica.</exception>
    public static M13Codigo MotorDe(Darf d)
    {
        if (d.Tributo is { Length: > 0 } t && Enum.TryParse<M13Codigo>(t, out var pelaColuna)) return pelaColuna;
        return d.Codigo switch
        {
            "6015" => M13Codigo.rv_6015,
            "0190" => M13Codigo.carne_0190,
            "4600" => M13Codigo.cripto_4600,
            _ => throw new ArgumentOutOfRangeException(nameof(d), d.Codigo, "O código do DARF não é de um tributo apurado aqui."),
        };
    }

    /// <summary>O tributo do DARF como a base o escreve (<c>rv_6015</c>…), ou nulo para outro código.</summary>
    public static string? TributoDe(Darf d)
    {
        try { return MotorDe(d).ToString(); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    private static string Competencia(int ano, int mes) => $"{ano:D4}-{mes:D2}";
    private static string N(decimal v) => v.ToString("N2", Br);
    private static string MesAno(string competencia) =>
        competencia.Length >= 7 ? $"{competencia[5..7]}/{competencia[..4]}" : competencia;

    /// <summary>O DARF do recorte: o tributo, a competência, o contribuinte (nulo = sem dono) e o bem.</summary>
    public Darf? DoRecorte(M13Codigo tributo, int ano, int mes, long? pessoaId, long? bemId = null)
    {
        var codigo = CodigoDe(tributo);
        var comp = Competencia(ano, mes);
        return _darf.Listar().FirstOrDefault(d => d.Codigo == codigo && d.Competencia == comp
            && d.PessoaId == pessoaId && TributoDe(d) == tributo.ToString()
            && (tributo != M13Codigo.gcap_4600 || d.BemId == bemId));
    }

    /// <summary>
    /// Prepara o DARF do mês com o <paramref name="devido"/>: cria o do recorte, ou acerta o valor
    /// do que já existe e não foi pago. Sem nada a pagar, recusa — dizendo o imposto e o IRRF que o
    /// cobriu.
    /// </summary>
    /// <exception cref="InvalidOperationException">Nada a pagar, ou o DARF do recorte já está pago.</exception>
    public Darf Gerar(M13Codigo tributo, int ano, int mes, decimal devido, long? pessoaId,
        decimal imposto, decimal irrf = 0m, long? bemId = null)
    {
        if (devido <= 0m)
            throw new InvalidOperationException(irrf > 0m && imposto > 0m
                ? $"Nada a pagar em {mes:D2}/{ano}: o IRRF ({N(irrf)}) cobriu o imposto ({N(imposto)}). Nenhum DARF foi preparado."
                : $"Nada a pagar em {mes:D2}/{ano}: o imposto do mês é zero. Nenhum DARF foi preparado.");
        var devidoEmCentavos = Math.Round(devido, 2, MidpointRounding.AwayFromZero);
        if (DoRecorte(tributo, ano, mes, pessoaId, bemId) is { } existente)
        {
            if (existente.Status is "pago" or "pago_parcial")
                throw new InvalidOperationException(
                    $"O DARF {existente.Codigo} de {MesAno(existente.Competencia)} já está pago ({N(existente.ValorPago ?? existente.Valor)}) — pago é fato, nada foi mudado. Veja em {PortaDosDarfs}.");
            if (existente.Valor != devidoEmCentavos)
                _darf.AtualizarValor(existente.Id, devidoEmCentavos, DarfRepository.StatusPara(devidoEmCentavos));
            return _darf.Obter(existente.Id) ?? existente;
        }
        var vencimento = CalendarioFiscal.VencimentoDoDarf(ano, mes).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return _darf.Inserir(new Darf(0, CodigoDe(tributo), Competencia(ano, mes), devidoEmCentavos, vencimento,
            DarfRepository.StatusPara(devidoEmCentavos), "", PessoaId: pessoaId, Tributo: tributo.ToString(),
            BemId: tributo == M13Codigo.gcap_4600 ? bemId : null));
    }

    /// <summary>
    /// Acompanha o DARF do recorte depois de uma apuração refeita: sem DARF, diz o que fazer; valor
    /// igual, nada; pago, fica como está e a diferença é dita; senão, o valor e o status mudam.
    /// </summary>
    /// <param name="irrfImpostoDevido">O devido do retrato anterior, para a frase (nulo = não se sabe).</param>
    public string Sincronizar(M13Codigo tributo, int ano, int mes, decimal devido, long? pessoaId,
        long? bemId = null, decimal? irrfImpostoDevido = null)
    {
        var novo = Math.Round(devido, 2, MidpointRounding.AwayFromZero);
        if (DoRecorte(tributo, ano, mes, pessoaId, bemId) is not { } darf)
            return VozSemDarf(tributo, ano, mes, novo, pessoaId, irrfImpostoDevido);
        if (darf.Valor == novo) return "";
        if (darf.Status is "pago" or "pago_parcial")
            return $" (DARF pago fica como está: ele tem {N(darf.Valor)} e o cálculo agora dá {N(novo)}; a coluna «Calculado e pago» diz a diferença)";
        var antes = darf.Valor;
        _darf.AtualizarValor(darf.Id, novo, DarfRepository.StatusPara(novo));
        if (novo <= 0m) return VozCaiuAZero(darf, darf.Competencia);
        return $" (DARF de {N(antes)} para {N(novo)})";
    }

    /// <summary>
    /// A frase de quando o recorte não tem DARF: com imposto a pagar, onde prepará-lo; com o devido
    /// mudado, de quanto para quanto; sem nada a pagar, nada.
    /// </summary>
    public string VozSemDarf(M13Codigo tributo, int ano, int mes, decimal devido, long? pessoaId, decimal? devidoAnterior)
    {
        var mudou = devidoAnterior is { } antes && antes != devido
            ? $" (imposto a pagar de {N(antes)} para {N(devido)})"
            : "";
        if (devido <= 0m) return mudou;
        return mudou + $" (sem DARF preparado: {N(devido)} a pagar — prepare-o em {PortaDoTributo(tributo)}, «Preparar DARF»)";
    }

    /// <summary>A frase do DARF em aberto cujo imposto caiu a zero: fica na lista, sem nada a recolher.</summary>
    public static string VozCaiuAZero(Darf darf, string competencia) =>
        $" (o imposto de {MesAno(competencia)} caiu a zero: o DARF {darf.Codigo} de {N(darf.Valor)} ficou sem valor a recolher — apague-o em {PortaDosDarfs})";

    /// <summary>
    /// Apaga o DARF em aberto do recorte, quando a apuração gravada some. Um DARF pago fica: pago é
    /// fato. Devolve a frase do que aconteceu (vazia quando não havia DARF).
    /// </summary>
    public string Apagar(M13Codigo tributo, int ano, int mes, long? pessoaId, long? bemId = null)
    {
        if (DoRecorte(tributo, ano, mes, pessoaId, bemId) is not { } darf) return "";
        if (darf.Status is "pago" or "pago_parcial")
            return $" O DARF {darf.Codigo} de {MesAno(darf.Competencia)} já está pago ({N(darf.ValorPago ?? darf.Valor)}) e fica em {PortaDosDarfs}: pago é fato.";
        return _darf.Excluir(darf.Id) > 0
            ? $" O DARF {darf.Codigo} de {MesAno(darf.Competencia)} ({N(darf.Valor)}), que ainda não estava pago, saiu junto."
            : "";
    }

    /// <summary>
    /// Passa ao contribuinte o DARF do recorte que estava sem dono (a apuração gravada sem pessoa que
    /// ganhou uma). Devolve a frase, vazia quando não havia DARF sem dono.
    /// </summary>
    public string PassarAoDono(M13Codigo tributo, int ano, int mes, long donoId, long? bemId = null)
    {
        if (DoRecorte(tributo, ano, mes, null, bemId) is not { } darf) return "";
        _darf.DefinirPessoa(darf.Id, donoId);
        _darf.Reacumular(darf.Codigo, null);
        _darf.Reacumular(darf.Codigo, donoId);
        return $" O DARF {darf.Codigo} de {MesAno(darf.Competencia)} passou junto.";
    }
}

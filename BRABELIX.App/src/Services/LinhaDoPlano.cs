using System.Text.Json;


namespace BRABELIX.App.Services;

/// <summary>
/// Uma linha do plano de regularização: um mês, com o que ele deve e como pagá-lo.
/// </summary>
public sealed partial record LinhaDoPlano(
	int Ano,
	int Mes,
	SituacaoNoPlano Situacao,
	decimal DarfDoMes,
	decimal Acumulado,
	decimal Principal,
	DateOnly Vencimento,
	int Dias,
	decimal MultaPct,
	decimal Multa,
	decimal? JurosPct,
	decimal? Juros,
	string? SelicQueFalta,
	string? SomadoEm,
	bool DarfJaExiste,
	decimal Imposto,
	decimal Irrf,
	DateOnly? DiaPago,
	decimal? ValorPago,
	bool PagoEmParte,
	bool MaisDeCincoAnos,
	bool AnoComPrazoDeEntregaVencido,
	bool AnoEntregue)
{
	/// <summary>O mês que o DARF cobre: é a chave com que a tela encontra o DARF.</summary>
	public string Competencia => $"{Mes:D2}/{Ano}";

	/// <summary>
	/// Vale para os dois tipos de linha: se houver um DARF em aberto, a linha é dele e casa com
	/// o que está na tela de DARFs. A identidade não é a competência: o mesmo DARF pode cobrir
	/// mais de um mês (um DARF de R$ 10,06 abrange janeiro e fevereiro).
	/// </summary>
	public bool DoDarfGerado { get; init; }

	/// <summary>O código do DARF de verdade (6015, 1708...), não um rótulo.</summary>
	public string Codigo { get; init; } = "6015";

	/// <summary>O nome normativo do tributo.</summary>
	public string? NomeDoTributo { get; init; }

	/// <summary>O Id do DARF que a linha representa.</summary>
	public long? DarfId { get; init; }

	/// <summary>
	/// A linha é do DARF se houver um DARF em aberto para ela: é por aí que ela casa com o DARF
	/// que o usuário vê na tela de DARFs. A chave das linhas geradas é o Id dele, porque o mesmo
	/// DARF pode cobrar mais de um mês (R$ 10,06 cobre janeiro e fevereiro).
	/// </summary>
	public string Chave => DoDarfGerado && DarfId is { } id ? PlanoDeRegularizacao.ChaveDoDarf(id) : Competencia;

	/// <summary>A multa e os juros de um pagamento que o BRABELIX não calcula, no que foi pago.</summary>
	public decimal? MultaDoPagoFora { get; init; }
	/// <summary>
	/// Same as MultaDoPagoFora: null means no figure is known.
	/// </summary>
	public decimal? JurosDoPagoFora { get; init; }

	/// <summary>Só a soma do que falta pagar (principal, multa e juros). A situação de cada mês que entra nela está em <see cref="Situacao"/>: quitado, sem imposto ou já pago fora nunca entram.</summary>
	public bool EntraNoTotal => Situacao is SituacaoNoPlano.NoPrazo or SituacaoNoPlano.EmAtraso;

	/// <summary>Os juros foram estimados: sem a SELIC de algum mês (<see cref="SelicQueFalta"/>), Juros fica nulo.</summary>
	public bool JurosEstimados => Juros is not null;

	/// <summary>
	/// Juros is null when interest could not be estimated, and it counts as zero. The total is then
	/// understated rather than missing: principal 50,00 plus fine 10,00 with no interest gives
	/// 60,00.
	/// </summary>
	public decimal Total => EntraNoTotal ? Principal + Multa + (Juros ?? decimal.Zero) : decimal.Zero;

	/// <summary>
	/// Created once and shared by every line, so the culture is not looked up again for each
	/// formatted value.
	/// </summary>
	private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

	/// <summary>Uma frase em português que responde o que o usuário precisa saber, na linguagem dele.</summary>
	public string Frase =>
		FraseDaSituacao + (DoDarfGerado && Situacao is SituacaoNoPlano.AbaixoDoMinimo or SituacaoNoPlano.NoPrazo or SituacaoNoPlano.EmAtraso or SituacaoNoPlano.SemRegraDeMora
			? " (DARF já preparado e ainda não pago)"
			: "");

	/// <summary>
	/// Every status except the named ones lands in the default arm, so any new SituacaoNoPlano
	/// value is described as overdue until it gets an arm of its own. The overdue arm shows the
	/// missing SELIC month when the interest estimate is off.
	/// </summary>
	private string FraseDaSituacao =>
		Situacao switch {
			SituacaoNoPlano.SemImposto =>
				Imposto > decimal.Zero
					? $"sem DARF: o IRRF ({N(Irrf)}) cobriu o imposto ({N(Imposto)})"
					: "sem imposto a recolher neste mês",
			SituacaoNoPlano.AbaixoDoMinimo =>
				SomadoEm is null
					? "abaixo de R$ 10,00 (" + N(DarfDoMes) + "): espera o próximo DARF " + (Codigo == "6015" ? "de renda variável" : "de código " + Codigo)
					: $"abaixo de R$ 10,00 ({N(DarfDoMes)}): soma ao DARF de {SomadoEm} e vence no prazo dele",
			SituacaoNoPlano.PagoForaDoBrabelix =>
				$"pago fora do BRABELIX em {Dia(DiaPago)}: {N(ValorPago.GetValueOrDefault())}, não entra no atraso",
			SituacaoNoPlano.JaPago =>
				(DiaPago is null ? "já pago" : "já pago em " + Dia(DiaPago))
					+ (ValorPago is null ? "" : ": " + N(ValorPago.Value))
					+ (PagoEmParte ? " (pago em parte: a diferença fica na tela de DARFs)" : ""),
			SituacaoNoPlano.NoPrazo =>
				"no prazo: vence em " + Dia(Vencimento) + SomaDosPequenos,
			SituacaoNoPlano.SemRegraDeMora =>
				"o BRABELIX não calcula a mora do código "
					+ Codigo
					+ ": o valor é o do DARF, e a multa e os juros saem no SICALC",
			_ =>
				$"em atraso: {Dias} {(Dias == 1 ? "dia" : "dias")}"
					+ (JurosEstimados ? "" : "; juros não estimados, falta a SELIC de " + SelicQueFalta)
					+ SomaDosPequenos
		};

	/// <summary>
	/// The amount carried over from months under R$ 10,00 is reported here but not added to Total.
	/// It is assumed to be part of Principal already, so adding it would count it twice.
	/// </summary>
	private string SomaDosPequenos =>
		Acumulado > decimal.Zero ? " (com " + N(Acumulado) + " dos meses abaixo de R$ 10,00)" : "";

	/// <summary>
	/// All money is written with pt-BR grouping and a decimal comma, so 1234.5 becomes "1.234,50"
	/// whatever the machine culture.
	/// </summary>
	private static string N(decimal v) => v.ToString("N2", Br);

	/// <summary>
	/// Dates use the invariant culture with an explicit dd/MM/yyyy pattern, so the separator is
	/// always a slash. A null date becomes an empty string instead of throwing.
	/// </summary>
	private static string Dia(DateOnly? d) => d?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "";
}

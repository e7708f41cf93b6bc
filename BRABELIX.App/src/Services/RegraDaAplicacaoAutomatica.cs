using System.Text.RegularExpressions;

namespace BRABELIX.App.Services;

/// <summary>
/// Decide, pelo nome da instituição, se a aplicação automática vem <b>separada</b> do saldo da conta corrente ou
/// <b>dentro</b> dele.
/// </summary>
public static class RegraDaAplicacaoAutomatica
{
	/// <summary>Instituições que devolvem a aplicação automática separada do saldo.</summary>
	private static readonly string[] Separadas = { "ITAU", "PERSONNALITE" };

	/// <summary>Instituições que devolvem a aplicação automática dentro do saldo da conta corrente.</summary>
	private static readonly string[] DentroDoSaldo = { "BTG", "BTGPACTUAL", "CAIXA", "CEF" };

	/// <summary>
	/// Strips accents and uppercases, so "Itaú Unibanco" becomes "ITAU UNIBANCO" and matches ITAU.
	/// Only A to Z count as letters when matching whole words, so digits and spaces act as word
	/// boundaries.
	/// </summary>
	private static string Norma(string? s) =>
		new string((s ?? "").Normalize(System.Text.NormalizationForm.FormD)
			.Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
			.ToArray()).ToUpperInvariant();

	/// <summary>Palavra <b>inteira</b>: um nome que só contém as letras dentro de outra palavra não conta.</summary>
	private static bool TemPalavra(string nome, string palavra) =>
		Regex.IsMatch(nome, "(^|[^A-Z])" + palavra + "([^A-Z]|$)");

	/// <summary>O grupo da instituição conforme o nome informado.</summary>
	/// <remarks>
	/// Nome vazio, nome de instituição que junta ao saldo, ou nome fora das duas listas: <see cref="Grupo.DentroDoSaldo"/>.
	/// Só os nomes da lista de separadas dão <see cref="Grupo.Separada"/>.
	/// </remarks>
	public static Grupo De(string? nomeDaInstituicao)
	{
		var n = Norma(nomeDaInstituicao);
		if (n.Length == 0) return Grupo.DentroDoSaldo;
		// This list is checked first, so a name matching words from both lists is treated as
		// inside the balance.
		if (DentroDoSaldo.Any(p => TemPalavra(n, p))) return Grupo.DentroDoSaldo;
		if (Separadas.Any(p => TemPalavra(n, p))) return Grupo.Separada;

		// Any unknown institution is assumed to include the automatic savings inside the balance.
		return Grupo.DentroDoSaldo;
	}

	/// <summary>
	/// Com valor aplicado positivo: verdadeiro para o subtipo <c>SAVINGS_ACCOUNT</c>, ou, em instituição que não
	/// separa, quando o aplicado cobre o saldo inteiro.
	/// </summary>
	public static bool SaldoInteiroNaConta(string? subtipo, decimal? saldo, decimal? aplicado, bool instituicaoSeparada) =>
		aplicado is > 0
		&& (subtipo is not null && subtipo.Equals("SAVINGS_ACCOUNT", StringComparison.OrdinalIgnoreCase)
			|| !instituicaoSeparada && saldo is decimal s && aplicado >= s);

	/// <summary>
	/// <c>true</c> quando o nome está numa das duas listas; <c>false</c> para nome ausente ou desconhecido.
	/// </summary>
	public static bool Conhecida(string? nomeDaInstituicao)
	{
		var n = Norma(nomeDaInstituicao);
		// An absent or blank name is never known. Otherwise the name must contain one list entry
		// as a whole word.
		return n.Length > 0 && Separadas.Concat(DentroDoSaldo).Any(p => TemPalavra(n, p));
	}

	/// <summary>
	/// DentroDoSaldo is the first member and therefore the enum's default value.
	/// </summary>
	public enum Grupo { DentroDoSaldo, Separada }
}

/// <summary>
/// Um investimento guardado pela conta: identificador, nome, valor e, quando informado, o percentual sobre o CDI.
/// </summary>
public sealed record SaldoReservado(string Id, string Nome, decimal Valor, decimal? PercentualDoCdi);

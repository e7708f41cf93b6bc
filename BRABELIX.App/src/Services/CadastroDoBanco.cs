using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>O nome e o documento que o <b>banco</b> informa sobre o titular.</summary>
/// <remarks>
/// <para>
/// Esses dados vêm do <i>Open Finance</i>, pelo recurso <c>identidade</c>, gravado em <c>of_bruto</c>:
/// <c>fullName</c> (ou <c>companyName</c>), <c>document</c> (ou <c>taxNumber</c>, só dígitos), <c>documentType</c>
/// (<c>CPF</c>/<c>CNPJ</c>) e <c>birthDate</c> (<c>AAAA-MM-DD...</c>, só para a pessoa natural).
/// </para>
/// </remarks>
public sealed record CadastroDoBanco(
	string Nome,
	string? Documento,
	bool EhCnpj,
	string? NascimentoIso,
	string RecebidoEm);

/// <summary>Lê esses dados do banco local — o que já foi puxado do <i>Open Finance</i>, sem rede.</summary>
public static class CadastrosDoBanco
{
	/// <summary>
	/// Todos os cadastros guardados, do mais recente para o mais antigo.
	/// </summary>
	public static IReadOnlyList<CadastroDoBanco> Ler(SqliteConnection conn)
	{
		List<(string Json, string RecebidoEm)> linhas;
		try
		{
			const string Sql = @"SELECT json AS Json, recebido_em AS RecebidoEm FROM of_bruto
				WHERE recurso = 'identidade' ORDER BY recebido_em DESC";
			linhas = conn.Query<(string Json, string RecebidoEm)>(Sql).ToList();
		}
		catch (SqliteException)
		{
			return Array.Empty<CadastroDoBanco>(); // o esquema ainda não tem a tabela em algum banco antigo
		}

		var lista = new List<CadastroDoBanco>();
		foreach (var (json, recebidoEm) in linhas)
			try
			{
				using var doc = JsonDocument.Parse(json);
				var root = doc.RootElement;
				if (root.ValueKind != JsonValueKind.Object)
					continue;

				var nome = Texto(root, "fullName") ?? Texto(root, "companyName");
				// Rows without a usable name are dropped, so the result can be shorter than the
				// rows read.
				if (string.IsNullOrWhiteSpace(nome))
					continue;

				// Only digits are kept, so "123.456.789-09" becomes "12345678909". A document with
				// no digits becomes null.
				var doc2 = Digitos(Texto(root, "document") ?? Texto(root, "taxNumber"));
				// A CNPJ is recognised either by the declared type or by a 14-digit document, so a
				// record without documentType is still classified. Eleven digits leaves it as a
				// natural person.
				var ehCnpj = string.Equals(Texto(root, "documentType"), "CNPJ", StringComparison.OrdinalIgnoreCase)
					|| doc2?.Length == 14;
				var dataNasc = Texto(root, "birthDate");
				// The birth date is kept only when its first 10 characters parse as yyyy-MM-dd.
				// For example, "1990-05-12T00:00:00Z" gives "1990-05-12". A shorter or malformed
				// value, or any CNPJ, gives null.
				var nascimentoIso = ehCnpj || dataNasc is null || dataNasc.Length < 10
					|| !DateOnly.TryParseExact(dataNasc[..10], "yyyy-MM-dd", out _)
						? null // na pessoa jurídica a data de nascimento não existe; e o campo pode vir malformado
						: dataNasc[..10];

				lista.Add(new CadastroDoBanco(nome.Trim(), doc2, ehCnpj, ehCnpj ? null : nascimentoIso, recebidoEm));
			}
			catch (JsonException) { /* linha de json estranho: pula */ }

		return lista;
	}

	private static string? Texto(JsonElement e, string nome)
		=> e.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

	private static string? Digitos(string? s)
		=> s is null ? null : new string(s.Where(char.IsDigit).ToArray()).Or();
}

file static class CadastrosDoBancoExt
{
	/// <summary>
	/// Turns an empty string into null, so Documento is never an empty string.
	/// </summary>
	public static string? Or(this string s) => s.Length == 0 ? null : s;
}

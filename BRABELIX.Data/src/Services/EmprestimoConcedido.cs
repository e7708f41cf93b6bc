using BRABELIX.Data;
using BRABELIX.Data.Repositories;

namespace BRABELIX.Data.Services;

/// <summary>Saldo atual de um empréstimo CONCEDIDO.</summary>
public sealed record EmprestimoConcedido(
    long Id,
    long? PessoaId,
    string Devedor,
    long? DevedorPessoaId,
    string? Descricao,
    decimal SaldoInicial,
    decimal? SaldoAnterior,
    string? SaldoEm,
    decimal? ValorDaParcela,
    int? ParcelasRestantes,
    string? Inicio,
    bool Ativo);

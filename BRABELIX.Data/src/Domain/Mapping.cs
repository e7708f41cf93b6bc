using System;
using System.Data;
using System.Globalization;
using System.Threading;
using Dapper;

namespace BRABELIX.Data.Domain;

/// <summary>
/// Tratadores de tipo do Dapper para o SQLite: <c>decimal</c> como TEXTO invariante, <c>bool</c> como inteiro 0/1 e
/// <c>int</c> convertido a partir do inteiro que o banco devolve.
/// <para>Registrado UMA vez por processo (<see cref="Ensure"/> é idempotente).</para>
/// </summary>
public static class DataMapping
{
    /// <summary>Registra os tratadores uma vez por processo (idempotente).</summary>
    public static void Ensure()
    {
        // Exchange returns the previous flag, so only the first caller sees 0 and registers the
        // handlers; later and concurrent calls skip, which keeps them from being added twice.
        if (Interlocked.Exchange(ref _done, 1) == 0)
        {
            // Remove apenas o padrão do Dapper para decimal — o tratador customizado substitui sem duplicar
            SqlMapper.RemoveTypeMap(typeof(decimal));
            SqlMapper.RemoveTypeMap(typeof(decimal?));
            SqlMapper.AddTypeHandler(new TextDecimalTypeHandler());
            SqlMapper.AddTypeHandler(new IntBoolTypeHandler());
            SqlMapper.AddTypeHandler(new IntTypeHandler());
        }
    }

    private static int _done;
}

/// <summary>
/// Decimal ↔ TEXTO com ponto decimal, em <see cref="CultureInfo.InvariantCulture"/>. Ao gravar, o valor é
/// normalizado (sem zeros à direita) antes de virar texto.
/// </summary>
public sealed class TextDecimalTypeHandler : SqlMapper.TypeHandler<decimal>
{
    /// <summary>
    /// Expects the TEXT that SetValue writes; a column value that comes back as a number fails the
    /// string cast.
    /// </summary>
    public override decimal Parse(object value) => decimal.Parse((string)value, NumberStyles.Number, CultureInfo.InvariantCulture);

    public override void SetValue(IDbDataParameter parameter, decimal value)
    {
        parameter.DbType = DbType.String;
        // Dividing by 1 with 28 decimal zeros drops trailing zeros, so 100.00m is stored as "100"
        // and 1.50m as "1.5".
        parameter.Value = (value / 1.0000000000000000000000000000m).ToString(CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Booleano ↔ inteiro: grava 1/0; lê qualquer valor diferente de zero como verdadeiro.
/// </summary>
public sealed class IntBoolTypeHandler : SqlMapper.TypeHandler<bool>
{
    public override bool Parse(object value) => Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;

    public override void SetValue(IDbDataParameter parameter, bool value)
    {
        parameter.DbType = DbType.Int64;
        parameter.Value = value ? 1L : 0L;
    }
}

/// <summary>
/// Inteiro de 32 bits convertido a partir do inteiro que o SQLite devolve.
/// </summary>
public sealed class IntTypeHandler : SqlMapper.TypeHandler<int>
{
    /// <summary>
    /// SQLite returns integers as Int64; a value outside the int range throws OverflowException
    /// here.
    /// </summary>
    public override int Parse(object value) => Convert.ToInt32(value, CultureInfo.InvariantCulture);

    public override void SetValue(IDbDataParameter parameter, int value)
    {
        parameter.DbType = DbType.Int32;
        parameter.Value = value;
    }
}

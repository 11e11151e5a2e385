/*
 * Dapper type handler that stores an enum as its member name and reads it back from that name,
 * so the database holds readable text rather than the enum's number.
 */
using System.Data;
using Dapper;

namespace BrimeVo.Processos;

/// <summary>Um enum guardado em texto, pelo nome do membro.</summary>
public sealed class EnumTexto<T> : SqlMapper.TypeHandler<T> where T : struct, Enum
{
    public override void SetValue(IDbDataParameter parameter, T value)
    {
        parameter.DbType = DbType.String;
        parameter.Value = value.ToString();
    }

    public override T Parse(object value) => Enum.Parse<T>(Convert.ToString(value)!);
}

/*
 * Immutable note record with value equality; the time Quando is kept as an unparsed string, not a
 * date type.
 */
namespace BrimeVo.Processos;

public sealed record DadosNota(string Uid, string Texto, string Autor, string Quando);

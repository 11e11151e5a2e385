/*
 * Immutable document record; every member is nullable, so a null Entregue means the delivery state
 * is unknown, not false.
 */
namespace BrimeVo.Processos;

public sealed record DadosDocumento(string? Via, string? Documento, string? Acao, bool? Entregue);

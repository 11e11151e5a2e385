namespace BrimeVo.Processos
{
}

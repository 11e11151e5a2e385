namespace BrimeVo.Processos;

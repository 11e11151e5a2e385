/*
 * Wraps one case-file document for display, deriving its label and removability from its required
 * and to-be-confirmed flags. Changes to the delivered flag are recorded in the Gabinete and then
 * reported through the callback.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using BrimeVo.Processos;

namespace BrimeVo.Desktop;

/// <summary>
/// Um documento do dossiê, com o estado de entregue ligado ao gabinete.
/// Comparte os nomes das vias para a interface.
/// </summary>
public partial class DocumentoVm : ObservableObject
{
    private readonly Gabinete _gabinete;
    private readonly Action _alterado;

    public DocumentoVm(DocumentoProcesso d, Gabinete g, Action alterado)
    {
        _gabinete = g;
        _alterado = alterado;
        Documento = d;
        // Assigns the backing field, not the generated property, so loading the stored state does
        // not trigger OnEntregueChanged and re-record it.
        _entregue = Documento.Entregue;
    }

    public DocumentoProcesso Documento { get; }

    public string Via => Nomes.De(Documento.Via);

    public string Texto => Documento.Documento;

    /// <summary>
    /// For example, a required document still to be confirmed gets "obrigatório · a confirmar".
    /// </summary>
    public string Etiqueta =>
        !Documento.Obrigatorio ? "acrescentado"
        : !Documento.AConfirmar ? "obrigatório"
        : "obrigatório · a confirmar";

    /// O que é obrigatório por outorgante não se retira — só o que se acrescentou.
    public bool PodeRetirar => !Documento.Obrigatorio;

    [ObservableProperty]
    private bool _entregue;

    /// <summary>
    /// Runs only when the value actually changes. The office is updated before the callback is
    /// invoked.
    /// </summary>
    partial void OnEntregueChanged(bool value)
    {
        _gabinete.MarcarDocumento(Documento.Id, value);
        _alterado();
    }
}

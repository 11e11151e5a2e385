/*
 * Collects the fields for a new document in a dialog, which closes with a Resultado record or with
 * null on cancel. The constructor loads the markup, fills the type list and wires the buttons.
 * Confirmar then validates the designation, derives the label, date, party and responsible fields,
 * and closes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using BrimeVo.Processos;
using Avalonia.Layout;
using Avalonia.Media;

namespace BrimeVo.Desktop
{
    public record DocEntrada(string Tipo, string Nome, string Rotulo, string Data,
                             string Desig, string Parte, string Ref, string Motivo, string? Notas);

    public partial class NovoDocumentoWindow : Window
    {
        public sealed record Resultado(string Tipo, string Nome, string Rotulo, string Data,
                                       string Desig, string Parte, string Ref, string Motivo, string? Notas);

        public NovoDocumentoWindow()
        {
            AvaloniaXamlLoader.Load(this);
            // Selecting index 0 makes "Projeto" the default type.
            RELACAO.ItemsSource = new[] { "Projeto", "Relatorio", "Ofcio", "Ficha", "Certificado", "Orcamento" };
            RELACAO.SelectedIndex = 0;

            BTN_CRIAR.Click += (_, _) => Confirmar();
            BTN_CANCELAR.Click += (_, _) => Close(null);
        }

        private void Confirmar()
        {
            string rel = (RELACAO.SelectedItem?.ToString() ?? "Projeto").Trim();
            string desig = (DESIGNACAO.Text ?? "").Trim();
            // A blank designation shows the message box without awaiting it and returns, leaving
            // the window open.
            if (string.IsNullOrWhiteSpace(desig))
            {
                _ = new UnhandledExceptionBox("Documentos").MostrarAsync(this, "O nome do ficheiro no GPLtec é obrigatório — é o nome pelo qual a entidade o recebe (designação/processo).");
                return;
            }
            string parte = (PARTE.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(parte)) parte = DataStore.QualaToNome;
            string origem = "(enviado)";
            // Index 1 gives "(decidido)", 2 gives "(recebido)", and any other index, including -1,
            // keeps "(enviado)".
            if (ORIGEM.SelectedIndex == 1) origem = "(decidido)";
            else if (ORIGEM.SelectedIndex == 2) origem = "(recebido)";
            string direcaoFich = (FICH.IsChecked == true) ? (DIRECAO_FICH.Text ?? "").Trim() : "";
            // For example, "Ficha" with index 2 and FICH checked holding "N" gives
            // "Ficha_(recebido)_N". If FICH is unchecked or blank, it gives "Ficha_(recebido)".
            string rotulo = string.IsNullOrWhiteSpace(direcaoFich) ? rel + "_" + origem : rel + "_" + origem + "_" + direcaoFich;
            // Dashes are removed, so "12-34" becomes "1234". A blank date falls back to a fixed
            // string.
            string data = (DATA.Text ?? "").Trim().Replace("-", "");
            if (string.IsNullOrWhiteSpace(data)) data = "2026";
            string parte2 = (TECNICO.Text ?? "").Trim();
            string notas = NOVA_NOTA.Text?.Trim() ?? "";

            // Desig "D" with party "P" becomes "D (P)". It is passed as both Nome and Desig.
            string desigF = string.IsNullOrWhiteSpace(parte) ? desig : (desig + " (" + parte + ")");
            string tecResp = string.IsNullOrWhiteSpace(parte2) ? parte : parte2;
            // Motivo receives the party, and empty notes become null.
            Close(new Resultado(rel, desigF, rotulo, data, desigF, tecResp,
                                 (REFERENCIA.Text ?? "").Trim(), parte, notas.Length > 0 ? notas : null));
        }
    }
}

/*
 * Attaches a view model as the window's DataContext, either one passed in or one created from a
 * type. It also builds a list-entry layout
 * in code: a two-column grid with a text stack on the left and a tag border on the right. Every
 * value in that layout comes from bindings on the item's DataContext, so the item must expose
 * Titulo, Subtitulo, Estado, Aviso, Diverge and Classe.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace BrimeVo.Desktop
{
    public partial class MainWindow : Window, IDialogos
    {
        [RequiresUnreferencedCode("Calls Avalonia.Window.DataContext.set")]
        [RequiresDynamicCode("Calls Avalonia.Window.DataContext.set")]
        public void AcoplarViewModel(object viewModel) =>
            DataContext = viewModel;

        [RequiresUnreferencedCode("Calls Avalonia.Window.DataContext set")]
        [RequiresDynamicCode("Calls Avalonia.Window.DataContext set")]
        public void AcoplarViewModel(global::System.Type viewModelType) =>
          DataContext = Activator.CreateInstance(viewModelType);

        public Task? MostrarDialogoAssincrono(Window janelaDialogo) => null;

        public Task<T?>? MostrarDialogoAssincrono<T>(Window dialogo) => null; 

        private static Grid ConstruirModeloItem()
        {
            // With "*,Auto", the text column takes whatever width remains after the tag is sized.
            // Long titles are then trimmed with an ellipsis instead of pushing the tag out of
            // view.
            var grelha = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(2, 4, 2, 4)
            };

            var pilha = new StackPanel { Spacing = 2 };
            Grid.SetColumn(pilha, 0);
            grelha.Children.Add(pilha);

            var titulo = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Binding paths are strings resolved at runtime. If a property is renamed, no
            // exception is thrown and the text just stays empty.
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            pilha.Children.Add(titulo);

            var subtitulo = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            subtitulo.Classes.Add("mudo");
            subtitulo.Bind(TextBlock.TextProperty, new Binding("Subtitulo"));
            pilha.Children.Add(subtitulo);

            var estado = new TextBlock
            {
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(0xFF1E4A8A)
            };
            estado.Bind(TextBlock.TextProperty, new Binding("Estado"));
            pilha.Children.Add(estado);

            var aviso = new TextBlock
            {
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(0xFFB45309)
            };
            aviso.Bind(TextBlock.TextProperty, new Binding("Aviso"));
            // While Diverge is false the warning is hidden and takes no space in the stack.
            aviso.Bind(Visual.IsVisibleProperty, new Binding("Diverge"));
            pilha.Children.Add(aviso);

            var moldura = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            // The "etiqueta" class lets window styles give the tag its border look.
            moldura.Classes.Add("etiqueta");
            Grid.SetColumn(moldura, 1);

            var etiqueta = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF1E4A8A)
            };
            etiqueta.Bind(TextBlock.TextProperty, new Binding("Classe"));
            moldura.Child = etiqueta;
            grelha.Children.Add(moldura);

            return grelha;
        }
    } 
} 

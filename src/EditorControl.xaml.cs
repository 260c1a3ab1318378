/*
 * Hosts a code editor beside a diagram view model. LoadCode pushes text into the view model and
 * imports it, and GenerateCode exports the diagram back to text and returns it. Moving the caret
 * selects the matching code line in the view model. Selecting a node that carries a line number
 * highlights that line in the editor, unless the user is typing there. Palette items are dragged
 * out as FunctionDefinition data with a copy effect.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SmartCodeDesigner.Models;
using SmartCodeDesigner.ViewModels;

namespace SmartCodeDesigner
{
    public partial class EditorControl : UserControl
    {
        /// <summary>
        /// Pointer position captured while the left button is up; a drag starts only after the
        /// pointer moves past the system drag distance from here.
        /// </summary>
        private Point _dragStart;

        /// <summary>
        /// Subscribing here keeps caret and block selection in sync; the handler only reacts to
        /// SelectedNode changes from this control's own view model.
        /// </summary>
        public EditorControl() { InitializeComponent(); var vm = new MainViewModel(); DataContext = vm; vm.PropertyChanged += ViewModelPropertyChanged; }

        public void LoadCode(string? code)
        {
            if (DataContext is not MainViewModel vm) return;
            vm.CodeText = code ?? string.Empty;
            // Importing rebuilds the diagram from the new text; a null input loads as empty text.
            if (vm.ImportCodeCommand.CanExecute(null)) vm.ImportCodeCommand.Execute(null);
        }
        public string GenerateCode()
        {
            if (DataContext is not MainViewModel vm) return string.Empty;
            // If export cannot run, the existing CodeText is returned unchanged.
            if (vm.ExportCodeCommand.CanExecute(null)) vm.ExportCodeCommand.Execute(null);
            return vm.CodeText;
        }

        private void CodeEditorSelectionChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm || sender is not TextBox editor) return;
            // The zero-based line index plus one gives the line number passed on, so a caret on
            // the third line passes 3.
            var lineNumber = editor.GetLineIndexFromCharacterIndex(editor.CaretIndex) + 1;
            vm.SelectCodeLine(lineNumber);
        }

        /// <summary>
        /// Scrolls the line-number gutter by the same vertical offset as the editor.
        /// </summary>
        private void CodeEditorScrollChanged(object sender, ScrollChangedEventArgs e) => CodeLineNumbers.ScrollToVerticalOffset(e.VerticalOffset);

        private void ViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(MainViewModel.SelectedNode) || sender is not MainViewModel vm) return;
            var node = vm.SelectedNode;
            // Skipping while the editor has focus stops a caret-driven selection from moving the
            // user's caret back.
            if (node == null || node.Function == 0 || node.LineNumber <= 0 || CodeEditor.IsKeyboardFocusWithin) return;
            var requestedLineIndex = node.LineNumber - 1;
            // The line is selected later on the dispatcher, so focus and line range are checked
            // again inside.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (CodeEditor.IsKeyboardFocusWithin) return;
                var lineCount = CodeEditor.LineCount;
                if (lineCount <= 0 || requestedLineIndex < 0 || requestedLineIndex >= lineCount) return;
                var start = CodeEditor.GetCharacterIndexFromLineIndex(requestedLineIndex);
                if (start < 0) return;
                var length = CodeEditor.GetLineLength(requestedLineIndex);
                CodeEditor.Select(start, Math.Max(0, length));
                CodeEditor.ScrollToLine(requestedLineIndex);
            }));
        }

        private void PaletteMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) { _dragStart = e.GetPosition(this); return; }
            var p = e.GetPosition(this);
            if (Math.Abs(p.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(p.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // A drag starts only when the element under the pointer has a FunctionDefinition as
            // its DataContext.
            if ((e.OriginalSource as FrameworkElement)?.DataContext is FunctionDefinition definition) DragDrop.DoDragDrop(this, definition, DragDropEffects.Copy);
        }
    }
}

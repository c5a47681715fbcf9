/*
 * Modal prompt with a prefilled, preselected text box that exposes the trimmed text through
 * Result; Enter and OK share one path that refuses blank input.
 */
using System.Windows;
using System.Windows.Input;

namespace GameTrainer.App.Views;

public partial class RenameWindow : Window
{
    public string Result => NameBox.Text.Trim();

    // prompt/okLabel re-skin the dialog for other uses.
    public RenameWindow(string current, string? prompt = null, string? okLabel = null)
    {
        InitializeComponent();
        WindowTheme.ApplyDarkTitleBar(this);
        if (prompt is not null) PromptTxt.Text = prompt;
        if (okLabel is not null) OkBtn.Content = okLabel;
        NameBox.Text = current;
        NameBox.SelectAll();
        NameBox.Focus();
        // Enter reuses OnOk, so the blank-input check applies to it too.
        NameBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) OnOk(this, new RoutedEventArgs()); };
    }

    private void OnOk(object s, RoutedEventArgs e)
    {
        // Whitespace-only text trims to empty, so the dialog stays open.
        if (Result.Length == 0) return;
        DialogResult = true;
    }

    private void OnTitleDrag(object s, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so the error is ignored.
        try { DragMove(); } catch { }
    }

    private void OnCancel(object s, RoutedEventArgs e) => DialogResult = false;
}

using System.Windows;
using System.Windows.Controls;

namespace GameTrainer.App.Views;

/// <summary>Pro-only marker: the accent "PRO" chip for tabs and section titles.</summary>
public static class ProTag
{
    /// <summary>Returns "&lt;text&gt; + pink PRO chip".</summary>
    public static object Content(string text)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(new Border
        {
            Style = Application.Current?.TryFindResource("TagPink") as Style,
            Margin = new Thickness(6, 0, 0, 0),
            Child = new TextBlock { Text = "PRO" }
        });
        return sp;
    }
}

namespace GameTrainer.App.Views;

/// <summary>A row of the catalog preview list.</summary>
public sealed record PreviewRow(string Name, string Operation, string Value, string Issue, double Opacity);

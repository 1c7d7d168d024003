/*
 * Lists System default first and then every supported language as clickable cards, with the
 * language stored in settings shown in bold with a checkmark. Clicking an unselected card opens a
 * modal Yes/No dialog owned by this window. On confirmation, the option's Tag is stored as
 * Settings.Language and LanguagePicked is set. The list is built once, in the constructor, so the
 * bold text and checkmark keep showing the language that was stored when the window opened.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using RadioEncoder.App.Localization;

namespace RadioEncoder.App.Windows;

/// <summary>
/// Full-catalog language picker: a single list, "System default" first, then
/// the <see cref="SupportedLanguages.All"/> catalog in its native order.
/// Picking a language other than the selected one asks a child confirmation,
/// then writes <c>settings.language</c> and marks the language as picked.
/// </summary>
public partial class LanguageWindow : Window
{
    private readonly AppContainer _container;

    public LanguageWindow(AppContainer container)
    {
        _container = container;
        InitializeComponent();
        BuildList();
    }

    private void BuildList()
    {
        LanguageList.Children.Clear();

        // Until a language has been picked, nothing matches and no
        // row shows the checkmark.
        var picked = _container.Settings.LanguagePicked ? _container.Settings.Language : null;

        foreach (var option in new[] { SupportedLanguages.SystemDefault }.Concat(SupportedLanguages.All))
        {
            // When picked is null, no option counts as selected; System default's Tag is empty.
            var selected = picked == option.Tag;
            var row = new Border
            {
                Style = (Style)FindResource("DeckCard"),
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = Cursors.Hand,
                Tag = option,
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            grid.Children.Add(new TextBlock
            {
                Text = option.NativeName,
                FontWeight = selected ? FontWeights.Bold : FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center,
            });

            // Checkmark drawn as a stroked path.
            if (selected)
            {
                // The path draws a tick from (2,6) down to (6,10) and up to (13,2) inside a 15 by
                // 12 box, with rounded caps and joins.
                var check = new Path
                {
                    Data = Geometry.Parse("M2,6 L6,10 L13,2"),
                    Stroke = (Brush)FindResource("BrandBrush"),
                    StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    Width = 15,
                    Height = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(check, 1);
                grid.Children.Add(check);
            }

            row.Child = grid;
            // The handler captures this row's selected and option values, so clicking the row that
            // is already selected does nothing.
            row.MouseLeftButtonUp += (_, _) =>
            {
                if (!selected) { Row_Click(option); }
            };
            LanguageList.Children.Add(row);
        }
    }

    private void Row_Click(LanguageOption option)
    {
        // System default is named by a localized label instead of its NativeName.
        var name = option == SupportedLanguages.SystemDefault
            ? Loc.Instance["Settings_Language_System"]
            : option.NativeName;
        // The localized body is a format string whose {0} receives the language name. If the
        // change is not confirmed, the settings are left unchanged.
        if (!ConfirmChange(string.Format(Loc.Instance["Language_Confirm_Body"], name)))
        {
            return;
        }

        // Language is written before LanguagePicked is set; BuildList checks LanguagePicked before
        // it uses Language.
        _container.Settings.Language = option.Tag;
        _container.Settings.LanguagePicked = true;
    }

    // A minimal Yes/No child dialog: the IsDefault button answers Enter;
    // IsCancel covers Esc.
    private bool ConfirmChange(string body)
    {
        // Owner together with CenterOwner centres the dialog over this window, and ShowDialog
        // blocks until the dialog closes.
        var dialog = new Window
        {
            Title = Loc.Instance["Language_Confirm_Title"],
            Width = 360,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
        };

        var stack = new StackPanel { Margin = new Thickness(18) };
        stack.Children.Add(new TextBlock
        {
            Text = Loc.Instance["Language_Confirm_Title"],
            Style = (Style)FindResource("TitleText"),
            Margin = new Thickness(0, 0, 0, 10),
        });
        stack.Children.Add(new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        var yes = new Button
        {
            Content = Loc.Instance["Language_Confirm_Action"],
            Style = (Style)FindResource("BrandButton"),
            Margin = new Thickness(0, 0, 8, 0),
            IsDefault = true,
        };
        var no = new Button
        {
            Content = Loc.Instance["Common_Cancel"],
            Style = (Style)FindResource("SecondaryButton"),
            IsCancel = true,
        };
        buttons.Children.Add(yes);
        buttons.Children.Add(no);
        stack.Children.Add(buttons);
        dialog.Content = stack;

        // Only the Yes click sets confirmed, so Esc, Cancel and the window's close box all return
        // false. Setting DialogResult to true also closes the dialog.
        var confirmed = false;
        yes.Click += (_, _) => { confirmed = true; dialog.DialogResult = true; };
        dialog.ShowDialog();
        return confirmed;
    }
}

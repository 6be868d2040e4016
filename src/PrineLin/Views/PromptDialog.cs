/*
 * Builds a modal text-entry window over an owner window and hands back what the user typed. Ask
 * constructs the dialog and shows it modally, so the returned task completes when the dialog
 * closes. The OK button and Enter close it with the box text, and the cancel button closes it with
 * null. Title, hint, label, OK caption and masking all come from the Asked value.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PrineLin.Core;

namespace PrineLin.Views;

// Окно ввода текста, оформленное в стиле главного окна.
public sealed class PromptDialog : Window
{
    /// <summary>
    /// The whole layout is built in code. Width stays fixed at 580 and the height follows the
    /// content.
    /// </summary>
    private PromptDialog(Window owner, Asked asked)
    {
        Title = asked.Title;
        Width = 580;
        SizeToContent = SizeToContent.Height;
        CanResize = CanMinimize = CanMaximize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // When Program.Walk is set, the dialog opens without taking activation. Once it opens, it
        // moves 40 pixels right and down from the owner's corner, replacing the centring.
        if (Program.Walk)
        {
            ShowActivated = false;
            Opened += (_, _) => Position = new PixelPoint(owner.Position.X + 40, owner.Position.Y + 40);
        }
        Icon = owner.Icon;
        this.Ink(BackgroundProperty, "AppBg");
        this.Ink(ForegroundProperty, "TextMain");
        this.Ink(FontFamilyProperty, "FontUi");
        FontSize = 13;
        // Copies the owner's "vault" class so that styles keyed on it also reach the dialog.
        Classes.Set("vault", owner.Classes.Contains("vault"));

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = asked.Title, FontSize = 15, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });
        // The hint and label rows appear only for non-empty strings, and the Length checks assume
        // these strings are not null.
        if (asked.Hint.Length > 0)
            panel.Children.Add(new TextBlock { Classes = { "plain" }, Text = asked.Hint, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        if (asked.Label.Length > 0)
            panel.Children.Add(new TextBlock { Text = asked.Label, Margin = new Thickness(1, 0, 0, 5) }.Ink(TextBlock.ForegroundProperty, "TextMuted"));
        var box = new TextBox
        {
            Name = "PromptBox",
            Classes = { "masks" },
            MinHeight = 26,
            Padding = new Thickness(8, 2),
            VerticalContentAlignment = VerticalAlignment.Center,
            PasswordChar = asked.Secret ? '•' : '\0',
        };
        panel.Children.Add(box);
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        // IsCancel lets Escape press this button, which closes the dialog with a null result.
        var no = new Button { Name = "PromptCancel", Content = Lang.T("ОТМЕНА"), MinWidth = 118, MinHeight = 30, Margin = new Thickness(0, 0, 9, 0), IsCancel = true };
        no.Click += (_, _) => Close(null);
        var ok = new Button { Name = "PromptOk", Content = (asked.Ok.Length > 0 ? asked.Ok : Lang.T("ГОТОВО")).ToUpper(CultureInfo.CurrentCulture), MinWidth = 118, MinHeight = 30 };
        // OK accepts an empty box and returns "" rather than null, so callers can tell an empty
        // answer from a cancel.
        ok.Click += (_, _) => Close(box.Text ?? "");
        row.Children.Add(no);
        row.Children.Add(ok);
        panel.Children.Add(row);
        box.KeyDown += (_, e) =>
        {
            // Enter closes the dialog only when the box has text. On empty text the key is left
            // unhandled and the dialog stays open, unlike with the OK button.
            if (e.Key != Avalonia.Input.Key.Enter || string.IsNullOrEmpty(box.Text)) return;
            e.Handled = true;
            Close(box.Text);
        };
        // Focus goes to the box after opening so that typing starts there at once.
        Opened += (_, _) => box.Focus();
        Content = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Margin = new Thickness(10), Padding = new Thickness(18, 15), Child = panel }
            .Ink(Border.BackgroundProperty, "PanelBg")
            .Ink(Border.BorderBrushProperty, "BorderSoft");
    }

    public static Task<string?> Ask(Window owner, Asked asked) => new PromptDialog(owner, asked).ShowDialog<string?>(owner);
}

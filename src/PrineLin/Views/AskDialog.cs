/*
 * A modal message box owned by another window, in either Yes/No or single-OK form, returning the
 * button's answer through ShowDialog<bool>. The message is split into lines, and each line is
 * translated. Lines shaped like "key: value" are drawn with a muted key, and the rest as plain
 * wrapped text. The window copies the owner's icon and vault class, sizes to its content at a
 * fixed width and starts with focus on its first button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PrineLin.Core;
namespace PrineLin.Views;

public sealed class AskDialog : Window
{
    /// <summary>
    /// Matches "key: value" lines whose key is 1 to 48 characters without a colon; for example
    /// "Path: /tmp/out" gives the key Path and the value /tmp/out.
    /// </summary>
    static readonly Regex Pair = new("^(?<key>[^:]{1,48}): (?<value>.+)$", RegexOptions.CultureInvariant);

    AskDialog(Window owner, string title, string message, bool yesNo, string tone)
    {
        title = Lang.T(title);
        Title = title;
        Width = 580;
        SizeToContent = SizeToContent.Height;
        CanResize = false; CanMinimize = false; CanMaximize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // In walk mode the dialog opens without taking activation and, once open, is placed 40
        // pixels right of and below the owner's corner instead of being centred.
        if (Program.Walk)
        {
            ShowActivated = false;
            Opened += delegate
            {
                Position = new PixelPoint(owner.Position.X + 40, owner.Position.Y + 40);
            };
        }
        Icon = owner.Icon;
        this.Ink(BackgroundProperty, "AppBg").Ink(ForegroundProperty, "TextMain").Ink(FontFamilyProperty, "FontUi");
        FontSize = 13;
        Classes.Set("vault", owner.Classes.Contains("vault"));

        var content = new StackPanel();
        // CRLF is normalised first, so each line is translated and matched without a trailing
        // carriage return.
        foreach (var line in message.Replace("\r\n", "\n").Split('\n'))
        {
            var text = Lang.T(line);
            var textblock = new TextBlock { TextWrapping = TextWrapping.Wrap, Classes = { "plain" } };
            var pair = Pair.Match(text);
            // A key containing ". " reads as part of a sentence, as in "Done. Path: x", so such a
            // line stays plain.
            if (pair.Success && !pair.Groups["key"].Value.Contains(". ", StringComparison.Ordinal))
            {
                textblock.Inlines = new InlineCollection
                {
                    new Run(pair.Groups["key"].Value + ": ") { Foreground = App.Ink("TextMuted") },
                    new Run(pair.Groups["value"].Value),
                };
            }
            else
            {
                textblock.Text = text.Length == 0 ? " " : text;
            }
            content.Children.Add(textblock);
        }

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };

        Button AddButton(string name, string caption, bool answer, double right = 0)
        {
            var button = new Button
            {
                Name = name,
                Content = Lang.T(caption),
                MinWidth = 118,
                MinHeight = 30,
                Margin = new Thickness(0, 0, right, 0),
            };
            // Each button closes the dialog with its own answer, which ShowDialog<bool> hands back
            // to the caller.
            button.Click += (_, _) => Close(answer);
            row.Children.Add(button);
            return button;
        }

        Button first;
        if (yesNo)
        {
            // In Yes/No form the cancel button comes first, answers false to Escape and takes the
            // initial focus; the tone, if any, styles only the yes button.
            first = AddButton("AskCancel", "ОТМЕНА", false, 9);
            first.IsCancel = true;
            var yes = AddButton("AskYes", "ДА", true);
            if (tone.Length > 0) yes.Classes.Add(tone);
        }
        else
        {
            // The single button is both default and cancel, so Enter and Escape both close the
            // dialog with true.
            first = AddButton("AskOk", "ПОНЯТНО", true);
            first.IsDefault = true;
            first.IsCancel = true;
        }

        Opened += (_, _) => first.Focus();
        Content = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(10),
            Padding = new Thickness(18, 15),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) },
                    content,
                    row,
                },
            },
        }.Ink(Border.BackgroundProperty, "PanelBg").Ink(Border.BorderBrushProperty, "BorderSoft");
    }

    public static Task<bool> YesNo(Window owner, string title, string message, string tone = "")
        => Show(owner, title, message, true, tone);
    /// <summary>
    /// Shows the same dialog and drops its result.
    /// </summary>
    public static Task Ok(Window owner, string title, string message)
        => Show(owner, title, message, false, "");

    static Task<bool> Show(Window owner, string title, string message, bool yesNo, string tone)
        => new AskDialog(owner, title, message, yesNo, tone).ShowDialog<bool>(owner);
}

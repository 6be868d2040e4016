/*
 * Checks that the last badge in the Badges panel describes the drive of the target row. It follows
 * the target when the text changes and disappears when the target is empty.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using PrineLin.Core;

namespace PrineLin.Tests;

/// <summary>The drive badge of the target row.</summary>
public class BadgeTests
{
    [AvaloniaFact]
    public void The_target_badge_follows_the_target_row()
    {
        var window = RunTests.Shown();
        var badges = window.Find<WrapPanel>("Badges");
        var count = badges.Children.Count;
        var badge = (Border)badges.Children[^1];
        // In Russian the badge reads the mount, then free space out of total space in whole GB,
        // and its tooltip gives the drive, total, free and file system.
        Assert.Matches(@"^/ свободно \d+ из \d+ ГБ$", ((TextBlock)badge.Child!).Text);
        Assert.Matches(@"^Диск назначения \(/\)( «.+»)?\nВсего: \d+ ГБ\nСвободно: \d+ ГБ\nФайловая система: \w+$", (string)ToolTip.GetTip(badge)!);

        // The fullest other mount: on this machine it has less than 10 GB free, or not.
        var other = DriveInfo.GetDrives().Where(drive => drive.Name != "/" && drive.IsReady && drive.TotalSize > 0).MinBy(drive => drive.AvailableFreeSpace)!;
        // Changing the target replaces the last badge instead of adding another, so the number of
        // badges stays the same.
        window.Find<TextBox>("Target").Text = other.Name;
        badge = (Border)badges.Children[^1];
        Assert.Equal(count, badges.Children.Count);
        Assert.StartsWith(other.Name + " свободно", ((TextBlock)badge.Child!).Text);
        // The badge is in the Warn colour exactly when free space is under 10L << 30 bytes, which
        // is 10,737,418,240 bytes or 10 GiB.
        Assert.Equal(other.AvailableFreeSpace < 10L << 30, ((TextBlock)badge.Child!).Foreground == App.Ink("Warn"));

        window.Find<TextBox>("Target").Text = "";
        Assert.Equal(count - 1, badges.Children.Count);
    }
}

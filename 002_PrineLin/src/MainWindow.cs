using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Collections.Generic;
using PrineLin.Core;
using PrineLin.Views;

namespace PrineLin;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the controls built for one page so they can be reached again without searching the
    /// visual tree.
    /// </summary>
    sealed class PageView
    {
        public required Page Page;
        public required Form Form;
        public required ScrollViewer Root;
        public required StackPanel Cards;
        public bool HasBar;
        public Control Bands = null!;
        public readonly List<Button> RunButtons = new();
        public string BarTitle = "";
        public readonly List<Button> BarButtons = new();
        public List<Field> ResetFields = new();
        /// <summary>
        /// Starts true, so a new view counts as stale until something clears it.
        /// </summary>
        public bool Stale = true;
    }
}

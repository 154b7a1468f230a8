using System.Windows.Controls;

namespace Minotra.Desktop.Views;

/// <summary>The page shown for a navigation id that has no page of its own.</summary>
public partial class PlaceholderView : UserControl
{
    public PlaceholderView()
    {
        InitializeComponent();
    }

    /// <summary>The page heading: the id that was asked for.</summary>
    public string Title { get => Header.Title; set => Header.Title = value; }

    /// <summary>The line under the heading.</summary>
    public string Note { get => Header.Subtitle; set => Header.Subtitle = value; }
}

/*
 * Status banner whose Title and Message are plain dependency properties, while Severity drives
 * styling in code: the constructor and every Severity change call UpdateVisuals. That method picks
 * a tinted background for root and an emoji for IconBlock.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace cydetra.UI.Controls;

/// <summary>
/// Info is the first member and therefore the default value.
/// </summary>
public enum InfoBarSeverity { Info, Success, Warning, Error }

public partial class CydetraInfoBar : UserControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(CydetraInfoBar),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(CydetraInfoBar),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// The Info default raises no change callback, so a freshly created bar is styled by the
    /// constructor's call instead.
    /// </summary>
    public static readonly DependencyProperty SeverityProperty =
        DependencyProperty.Register(nameof(Severity), typeof(InfoBarSeverity), typeof(CydetraInfoBar),
            new PropertyMetadata(InfoBarSeverity.Info, (d, _) => ((CydetraInfoBar)d).UpdateVisuals()));

    public CydetraInfoBar()
    {
        InitializeComponent();
        // This has to run after InitializeComponent, because root and IconBlock are created there.
        UpdateVisuals();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public InfoBarSeverity Severity
    {
        get => (InfoBarSeverity)GetValue(SeverityProperty);
        set => SetValue(SeverityProperty, value);
    }

    private void UpdateVisuals()
    {
        // Returns silently while the named elements are still null.
        if (root == null || IconBlock == null)
            return;

        switch (Severity)
        {
            // Each call creates a new SolidColorBrush rather than reusing one.
            case InfoBarSeverity.Success:
                root.Background = new SolidColorBrush(Color.FromRgb(223, 246, 230));
                IconBlock.Text = "✅";
                break;
            case InfoBarSeverity.Warning:
                root.Background = new SolidColorBrush(Color.FromRgb(255, 246, 221));
                IconBlock.Text = "⚠️";
                break;
            case InfoBarSeverity.Error:
                root.Background = new SolidColorBrush(Color.FromRgb(251, 234, 234));
                IconBlock.Text = "❌";
                break;
            // Info falls through to the default branch, and so does any undefined value cast from
            // an int.
            default:
                root.Background = new SolidColorBrush(Color.FromRgb(244, 230, 242));
                IconBlock.Text = "ℹ️";
                break;
        }
    }
}

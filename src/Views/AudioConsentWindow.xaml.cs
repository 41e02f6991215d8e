/*
 * Shows a consent dialog that records in Accepted whether the user agreed, and cancels any close
 * that doesn't come from its two buttons.
 */
using System.ComponentModel;
using System.Windows;

namespace DalbeVik.Windows.Views;

public partial class AudioConsentWindow : Window
{
    private bool _allowClose;

    public AudioConsentWindow()
    {
        InitializeComponent();
    }

    public bool Accepted { get; private set; }

    private void OnAgreeClicked(object sender, RoutedEventArgs e)
    {
        Accepted = true;
        // Set before DialogResult, because assigning DialogResult on a window opened with
        // ShowDialog already starts closing, and OnClosing would cancel it.
        _allowClose = true;
        DialogResult = true;
        Close();
    }

    private void OnExitClicked(object sender, RoutedEventArgs e)
    {
        Accepted = false;
        _allowClose = true;
        DialogResult = false;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_allowClose)
        {
            // Prevent Windows Alt+F4 / taskbar close from bypassing our choice
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }
}

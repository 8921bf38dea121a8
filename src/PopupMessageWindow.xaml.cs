/*
 * Shows a titled message that closes itself after a countdown, or when its close button is
 * clicked. The constructor fills in the text and builds a one-second timer. The timer starts once
 * the window has loaded, and each tick counts down and refreshes the text. Closing the window
 * stops the timer.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Galmenix.ExternalIpMonitor.App;

public partial class PopupMessageWindow : Window
{
    private readonly DispatcherTimer _timer;
    private int _secondsRemaining;

    public PopupMessageWindow(string title, string message, int timeoutSeconds, bool isError = false)
    {
        InitializeComponent();

        TitleTextBlock.Text = title;
        SubtitleTextBlock.Text = isError ? "Attention required" : "Monitor message";
        MessageTextBlock.Text = message;
        // Values below one become one, so a timeout of 0 or -5 still shows the window for one
        // second.
        _secondsRemaining = Math.Max(1, timeoutSeconds);
        CountdownTextBlock.Text = $"This notification closes automatically in {_secondsRemaining} seconds.";

        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _timer.Tick += Timer_Tick;

        Loaded += PopupMessageWindow_Loaded;
        Closed += PopupMessageWindow_Closed;
    }

    private void PopupMessageWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        _timer.Start();
    }

    private void PopupMessageWindow_Closed(object? sender, EventArgs e)
    {
        _timer.Stop();
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        // With a timeout of 3, the ticks leave 2, then 1, then 0, and the third tick closes the
        // window.
        _secondsRemaining--;
        if (_secondsRemaining <= 0)
        {
            _timer.Stop();
            Close();
            return;
        }

        CountdownTextBlock.Text = $"This notification closes automatically in {_secondsRemaining} seconds.";
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

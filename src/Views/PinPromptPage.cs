/*
 * Shows a modal page that asks for a PIN and returns it through an awaited task. ShowAsync builds
 * the page, pushes it modally and waits on a TaskCompletionSource. The keyboard's Completed event,
 * the OK and Cancel buttons and the hardware back button all call Finish. Finish pops the modal
 * and then completes the task with the entered text, or with null for Cancel or back.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace ZENVIRIX.MAUIMobile.Views;

/// <summary>A small dark, full-screen numeric-keypad modal PIN prompt.</summary>
public class PinPromptPage : ContentPage
{
    /// <summary>
    /// Only Finish completes this, after the pop, so code awaiting ShowAsync resumes once the modal
    /// is gone.
    /// </summary>
    private readonly TaskCompletionSource<string?> _result = new();
    private readonly Entry _entry;
    /// <summary>
    /// Set before Finish's first await, so a second trigger during the pop returns early instead of
    /// popping another page, for example Completed followed quickly by OK.
    /// </summary>
    private bool _finished;

    private PinPromptPage(string title, string message)
    {
        BackgroundColor = Color.FromArgb("#CC000000");

        _entry = new Entry
        {
            IsPassword = true,
            Keyboard = Keyboard.Numeric,
            MaxLength = 8,
            FontSize = 24,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = Colors.White,
            PlaceholderColor = Color.FromArgb("#808080"),
            Placeholder = "PIN",
        };
        // Pressing return on the keyboard submits the same text as OK.
        _entry.Completed += (_, _) => Finish(_entry.Text);

        var ok = new Button
        {
            Text = "OK",
            BackgroundColor = Color.FromArgb("#01AEEF"),
            TextColor = Colors.White,
        };
        ok.Clicked += (_, _) => Finish(_entry.Text);

        var cancel = new Button
        {
            Text = "Cancel",
            BackgroundColor = Color.FromArgb("#333333"),
            TextColor = Colors.White,
        };
        cancel.Clicked += (_, _) => Finish(null);

        var card = new Border
        {
            BackgroundColor = Color.FromArgb("#141417"),
            Stroke = Color.FromArgb("#333333"),
            Padding = 20,
            Margin = 24,
            VerticalOptions = LayoutOptions.Center,
            MaximumWidthRequest = 360,
        };
        card.Content = new VerticalStackLayout
        {
            Spacing = 14,
            Children =
            {
                new Label { Text = title, FontSize = 18, FontAttributes = FontAttributes.Bold, TextColor = Colors.White },
                new Label { Text = message, FontSize = 13, TextColor = Color.FromArgb("#A9A9AE") },
                _entry,
                new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition() },
                    ColumnSpacing = 12,
                    Children = { cancel, ok },
                },
            },
        };
        // Both buttons start in column 0. This moves OK to the right column and leaves Cancel on
        // the left.
        Grid.SetColumn(ok, 1);

        Content = card;
    }

    /// <summary>Shows the prompt as a modal and returns the entered PIN, or null if cancelled.</summary>
    public static async Task<string?> ShowAsync(INavigation navigation, string title, string message)
    {
        var page = new PinPromptPage(title, message);
        await navigation.PushModalAsync(page, animated: false);
        return await page._result.Task;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Give the modal a beat to present before focusing the entry.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(250), () => _entry.Focus());
    }

    protected override bool OnBackButtonPressed()
    {
        Finish(null);
        // Returning true stops the platform's own back handling, so only Finish removes the page.
        return true;
    }

    private async void Finish(string? pin)
    {
        if (_finished || _result.Task.IsCompleted) return;
        _finished = true;
        _entry.Unfocus();
        await Navigation.PopModalAsync(animated: false);
        // TrySetResult does nothing if the task is already complete.
        _result.TrySetResult(pin);
    }
}

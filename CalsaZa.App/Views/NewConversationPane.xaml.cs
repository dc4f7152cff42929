/*
 * Collects a direction, an impact level and a description, and asks the dispatcher service to
 * create a conversation. It raises Created with the result, or Cancelled. Each time the pane
 * becomes visible it clears the form. It also loads the direction list from the service until one
 * load has succeeded. A failed load disables the create button and shows a message. Until Attach
 * supplies the service, showing the pane only sets focus and creating does nothing.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CalsaZa.Dispatcher;

namespace CalsaZa.App.Views;

/// <summary>
/// A user writes into the open: what went wrong, and how bad it is for them.
/// </summary>
/// <remarks>
/// The direction list is loaded the first time the pane is shown rather than at startup,
/// because it needs the network.
/// </remarks>
public partial class NewConversationPane : UserControl
{
    DispatcherService? _service;
    /// <summary>
    /// Set only after a successful load, so a failed or skipped load is tried again the next time
    /// the pane is shown.
    /// </summary>
    bool _directionsLoaded;

    /// <summary>Creates the pane.</summary>
    public NewConversationPane()
    {
        InitializeComponent();
        // Anonymous items: the XAML shows Title and uses Value as the selected value.
        ImpactBox.ItemsSource = new[]
        {
            new { Title = "Работа остановлена", Value = Impact.WorkStopped },
            new { Title = "Частично работает", Value = Impact.PartiallyWorking },
            new { Title = "Нужна консультация", Value = Impact.Consultation }
        };
        // Index 1 makes PartiallyWorking the default impact.
        ImpactBox.SelectedIndex = 1;
        // Every time the pane is shown again it starts fresh.
        IsVisibleChanged += async (_, e) =>
        {
            if (e.NewValue is true) await PrepareAsync();
        };
    }

    /// <summary>A conversation has been opened.</summary>
    public event EventHandler<Conversation>? Created;

    /// <summary>The user gave up instead of describing anything.</summary>
    public event EventHandler? Cancelled;

    /// <summary>Connects the pane to the service once there is one.</summary>
    public void Attach(DispatcherService service) => _service = service;

    async Task PrepareAsync()
    {
        StatusLabel.Text = string.Empty;
        DescriptionBox.Clear();
        // Re-enabled on every show because a previous failed load may have disabled it.
        CreateButton.IsEnabled = true;

        if (_directionsLoaded || _service is null)
        {
            FocusDescription();
            return;
        }
        try
        {
            DirectionBox.ItemsSource = await _service.Api.GetDirectionsAsync();
            DirectionBox.SelectedIndex = 0;
            _directionsLoaded = true;
            FocusDescription();
        }
        catch (DispatcherUnavailableException)
        {
            // A lost connection gets its own wording. Other service errors go through
            // ErrorText.For with a fallback sentence.
            StatusLabel.Text = "Нет связи со службой поддержки. Попробуйте позже.";
            CreateButton.IsEnabled = false;
        }
        catch (DispatcherException ex)
        {
            StatusLabel.Text = ErrorText.For(ex, "Не удалось получить список направлений.");
            CreateButton.IsEnabled = false;
        }
    }

    // The pane becomes visible inside a hand-off that is still settling, so a focus set
    // synchronously can be taken back the same instant.
    void FocusDescription() => Dispatcher.BeginInvoke(
        () => DescriptionBox.Focus(), System.Windows.Threading.DispatcherPriority.Input);

    async void OnCreate(object sender, RoutedEventArgs e)
    {
        if (_service is null)
            return;
        // SelectedValue is the chosen direction's Code, per SelectedValuePath in the XAML.
        var direction = DirectionBox.SelectedValue as string;
        var description = DescriptionBox.Text.Trim();
        if (string.IsNullOrEmpty(direction))
        {
            StatusLabel.Text = "Выберите, с чем связана проблема.";
            return;
        }
        if (description.Length == 0)
        {
            StatusLabel.Text = "Опишите, что произошло — хотя бы одной фразой.";
            DescriptionBox.Focus();
            return;
        }
        // Falls back to Consultation when nothing is selected in the impact list.
        var impact = ImpactBox.SelectedValue is Impact selected ? selected : Impact.Consultation;
        // Disabled while the request runs, so a double click cannot open two conversations. On
        // success it stays disabled until the next show resets it.
        CreateButton.IsEnabled = false;
        StatusLabel.Text = "Создаём обращение…";
        try
        {
            var conversation = await _service.Api.CreateConversationAsync(new NewConversation(direction, impact, description));
            StatusLabel.Text = string.Empty;
            // The description is cleared only on success. On failure it is kept for a retry, as
            // the status text tells the user.
            DescriptionBox.Clear();
            Created?.Invoke(this, conversation);
        }
        catch (DispatcherUnavailableException)
        {
            StatusLabel.Text = "Нет связи со службой поддержки. Текст сохранён, попробуйте ещё раз.";
            CreateButton.IsEnabled = true;
        }
        catch (DispatcherException ex)
        {
            StatusLabel.Text = ErrorText.For(ex, "Не удалось создать обращение. Попробуйте ещё раз.");
            CreateButton.IsEnabled = true;
        }
    }

    void OnCancel(object sender, RoutedEventArgs e)
        => Cancelled?.Invoke(this, EventArgs.Empty);
}

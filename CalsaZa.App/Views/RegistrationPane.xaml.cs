/*
 * Registers this computer with the dispatcher service, either by a one-time code or by an INN
 * form. A non-blank code skips every form field. Otherwise INN, name and consent are checked in
 * that order, and the first failure shows its message and focuses the offending control. Both
 * paths run through SendAsync, which disables submit, maps service errors to messages and raises
 * Registered with the organization on success.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalsaZa.Contracts;
using CalsaZa.Dispatcher;

namespace CalsaZa.App.Views;

/// <summary>
/// Connects a computer: INN, a way to reach the user, consent — or a one-time code.
/// </summary>
/// <remarks>
/// A one-time activation code, when entered, takes the place of the INN form.
/// Without consent to the processing of personal data nothing is sent.
/// </remarks>
public partial class RegistrationPane : UserControl
{
    DispatcherService? _service;

    /// <summary>Creates the pane.</summary>
    public RegistrationPane()
    {
        InitializeComponent();
        // Each time the pane is shown, the previous attempt's status is cleared.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
            {
                StatusLabel.Text = string.Empty;
                SubmitButton.IsEnabled = true;
                FocusInn();
            }
        };
    }

    /// <summary>This computer is now registered.</summary>
    public event EventHandler<Organization>? Registered;

    /// <summary>Connects the pane to the service once there is one.</summary>
    public void Attach(DispatcherService service) => _service = service;

    void FocusInn() => Dispatcher.BeginInvoke(() => InnBox.Focus(), System.Windows.Threading.DispatcherPriority.Input);

    /// <summary>
    /// Enter in any field submits, but only while the button is enabled, so it cannot start a
    /// second request during one in flight.
    /// </summary>
    void OnFieldKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && SubmitButton.IsEnabled)
            OnSubmit(sender, new RoutedEventArgs());
    }

    async void OnSubmit(object sender, RoutedEventArgs e)
    {
        if (_service is null)
            return;

        // Any non-blank code wins: whatever is typed into the INN form is ignored.
        var code = CodeBox.Text.Trim();
        if (code.Length > 0)
        {
            await SendAsync(ct => _service.ActivateAsync(code, ct));
            return;
        }

        var inn = InnBox.Text.Trim();
        var fullName = FullNameBox.Text.Trim();
        if (!Inn.IsValid(inn))
        {
            Fail("ИНН указан неверно — проверьте цифры.", InnBox);
            return;
        }
        if (fullName.Length == 0)
        {
            Fail("Укажите, как к вам обращаться.", FullNameBox);
            return;
        }
        if (ConsentBox.IsChecked != true)
        {
            Fail("Без согласия на обработку персональных данных подключить компьютер нельзя.", ConsentBox);
            return;
        }

        // Consent can be sent as true because an unchecked box returned above. Blank phone or
        // email become null through Trimmed.
        var registration = new SelfRegistration(inn, fullName,
            Consent: true,
            Email: Trimmed(EmailBox.Text),
            Phone: Trimmed(PhoneBox.Text));

        await SendAsync(ct => _service.RegisterAsync(registration, ct));
    }

    /// <summary>
    /// Takes the request as a delegate so the code path and the form path share the same status and
    /// error handling.
    /// </summary>
    async Task SendAsync(Func<System.Threading.CancellationToken, Task<Organization>> send)
    {
        SubmitButton.IsEnabled = false;
        StatusLabel.Foreground = System.Windows.Media.Brushes.Gray;
        StatusLabel.Text = "Подключаем компьютер…";
        try
        {
            // Passed CancellationToken.None, so the request cannot be cancelled from this pane.
            var organization = await send(System.Threading.CancellationToken.None);
            StatusLabel.Text = string.Empty;
            Registered?.Invoke(this, organization);
        }
        catch (DispatcherUnavailableException)
        {
            Fail("Нет связи со службой поддержки. Проверьте интернет и попробуйте ещё раз.");
        }
        catch (DispatcherException ex) when (ex.IsTooManyRequests)
        {
            // The when filters are tried in order and the first match wins. A 422 response shows
            // the server's own message, and anything unmatched falls to the generic text.
            Fail("Служба поддержки временно недоступна. Попробуйте через минуту.");
        }
        catch (DispatcherException ex) when (ex.IsAlreadyActivated)
        {
            Fail("Этот код уже использован. Запросите новый у инженера.", CodeBox);
        }
        catch (DispatcherException ex) when (ex.StatusCode == 422)
        {
            // The server names what is missing, and that sentence is what the user can act on.
            Fail(ex.Message);
        }
        catch (DispatcherException)
        {
            Fail("Не удалось подключить компьютер. Попробуйте позже.");
        }
    }

    /// <summary>
    /// Shows the message in red and re-enables submit. When a control is given, it is focused so
    /// the user lands on what needs fixing.
    /// </summary>
    void Fail(string text, Control? focus = null)
    {
        StatusLabel.Foreground = System.Windows.Media.Brushes.IndianRed;
        StatusLabel.Text = text;
        SubmitButton.IsEnabled = true;
        focus?.Focus();
    }

    /// <summary>
    /// Turns blank input into null, so "  " yields null and " a@b " yields "a@b".
    /// </summary>
    static string? Trimmed(string value)
    {
        var trimmed = value.Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }
}

/*
 * Builds a licence dialog in code that shows a LicenseStatus and lets the user start a trial or
 * activate with an email address. Both action buttons lead into ActivateAsync. It takes a deferral
 * so the dialog waits for the LicenseService call, then redraws through Show. It also sets Cancel
 * so the dialog stays open to show the result or an error. Only the Close button dismisses it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;

namespace Twinpane.WinUI.Licensing;

public sealed class LicenseDialog : ContentDialog {
    private readonly LicenseService _service;
    private readonly TextBox _identity;
    private readonly TextBlock _state;
    private readonly TextBlock _detail;
    private readonly InfoBar _error;

    public LicenseDialog(LicenseService service, LicenseStatus status) {
        Title = "Twinpane Licence";
        CloseButtonText = "Close";
        SecondaryButtonText = "Start free trial";
        PrimaryButtonText = "Activate / Verify";
        DefaultButton = ContentDialogButton.Close;
        _service = service;
        _state = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14 };
        _detail = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = .72, Margin = new(0, 6, 0, 0) };
        _identity = new TextBox { PlaceholderText = "Email address", Margin = new(0, 12, 0, 0) };
        _error = new InfoBar { Severity = InfoBarSeverity.Error, IsOpen = false, IsClosable = false, Margin = new(0, 12, 0, 0) };
        Content = new StackPanel { Spacing = 2, Children = { _state, _detail, _identity, _error } };
        // Show runs before the click handlers are attached, so the first text and the trial
        // button's enabled state come from the status passed in.
        Show(status);
        PrimaryButtonClick += OnActivate;
        SecondaryButtonClick += OnTrial;
    }

    private void Show(LicenseStatus status) {
        _state.Text = status.Message;
        _detail.Text = status.Expires is { } expires ? "Expires " + LicenseService.FormatDate(expires) : "";
        SecondaryButtonText = status.State == LicenseState.TrialExpired ? "Trial ended" : "Start free trial";
        // The trial button is enabled only before a trial exists or when the stored licence failed
        // verification. In every other state, such as TrialActive, it starts disabled.
        IsSecondaryButtonEnabled = status.State is LicenseState.NotStarted or LicenseState.VerificationNeeded;
    }

    private async void OnTrial(ContentDialog sender, ContentDialogButtonClickEventArgs args) => await ActivateAsync(args, true);
    private async void OnActivate(ContentDialog sender, ContentDialogButtonClickEventArgs args) => await ActivateAsync(args, false);

    private async System.Threading.Tasks.Task ActivateAsync(ContentDialogButtonClickEventArgs args, bool trial) {
        // The deferral holds the click open until Complete runs in finally. Without it the dialog
        // would act on the click as soon as the first await yields.
        var deferral = args.GetDeferral();
        try {
            IsPrimaryButtonEnabled = false;
            IsSecondaryButtonEnabled = false;
            _error.IsOpen = false;
            var status = await _service.ActivateAsync(_identity.Text, trial);
            Show(status);
            if (status.State == LicenseState.TrialExpired) {
                _error.Message = status.Message;
                _error.IsOpen = true;
            }
            // Cancelling keeps the dialog open even on success, so the user sees the new status in
            // place.
            args.Cancel = true;
        }
        catch (LicenseException e) {
            _error.Message = e.Message;
            _error.IsOpen = true;
            args.Cancel = true;
        }
        catch (Exception e) {
            _error.Message = e.Message;
            _error.IsOpen = true;
            args.Cancel = true;
        }
        finally {
            IsPrimaryButtonEnabled = true;
            IsSecondaryButtonEnabled = true;
            deferral.Complete();
        }
    }
}

/*
 * Builds a centered form with server, username and password fields and one button. The click
 * handler hides any earlier error and checks the fields. It then disables the button while
 * AppSession.SignInAsync runs, and finally either calls the caller's continuation or shows a
 * localized error.
 */
using GalriTo.Core;
using GalriTo.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace GalriTo.Views.SignIn;

/// <summary>Signs in to an Xtream account; <c>onSignedIn</c> runs once the library is loaded.</summary>
public sealed class SignInPage : UserControl
{
    public SignInPage(ShellViewModel shell, Action onSignedIn)
    {
        FontFamily = LocalAssets.Family;
        Background = BrandTheme.PageBackground();
        FlowDirection = shell.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        // The server field stays left-to-right in Arabic, since an address is typed left to right.
        var server = new TextBox
        {
            PlaceholderText = shell.T(L10nKey.Server),
            Style = (Style)Application.Current.Resources["FieldTextBoxStyle"],
            FlowDirection = FlowDirection.LeftToRight,
        };
        var username = new TextBox
        {
            PlaceholderText = shell.T(L10nKey.Username),
            Style = (Style)Application.Current.Resources["FieldTextBoxStyle"],
        };
        var password = new PasswordBox
        {
            PlaceholderText = shell.T(L10nKey.Password),
            Style = (Style)Application.Current.Resources["FieldPasswordStyle"],
        };
        var error = new TextBlock
        {
            Foreground = (Brush)Application.Current.Resources["BrushGoldLight"],
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };
        var signIn = new Button
        {
            Content = shell.T(L10nKey.SignIn),
            Style = (Style)Application.Current.Resources["GoldButtonStyle"],
        };
        signIn.Click += async (_, _) =>
        {
            error.Visibility = Visibility.Collapsed;
            // A server or username of only whitespace counts as empty, but the password is checked
            // only for length, so a password of spaces passes.
            if (string.IsNullOrWhiteSpace(server.Text) || string.IsNullOrWhiteSpace(username.Text) || password.Password.Length == 0)
            {
                error.Text = shell.T(L10nKey.SignInEmptyFields);
                error.Visibility = Visibility.Visible;
                return;
            }

            // Disabled during the call so a second click can't start a parallel sign-in; it is
            // enabled again before either outcome is handled.
            signIn.IsEnabled = false;
            // The username is trimmed here and the server inside XtreamClient; the password is
            // sent exactly as typed.
            bool signedIn = await shell.Session.SignInAsync(server.Text, username.Text.Trim(), password.Password);
            signIn.IsEnabled = true;
            if (signedIn)
            {
                // On success no error is shown, and the callback decides what comes next; in
                // MainWindow it replaces this page.
                onSignedIn();
                return;
            }
            error.Text = shell.T(L10nKey.SignInFailed);
            error.Visibility = Visibility.Visible;
        };

        var form = new StackPanel
        {
            Width = 380,
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        form.Children.Add(LocalAssets.BrandMark(120));
        form.Children.Add(server);
        form.Children.Add(username);
        form.Children.Add(password);
        form.Children.Add(error);
        form.Children.Add(signIn);
        Content = form;
    }
}

/*
 * Runs a modal sign-in dialog. It closes with DialogResult true after a successful or skipped
 * sign-in, and false on cancel. The constructor reads AuthServiceRegistry.Mode and reshapes the
 * form: in Free mode the submit button only passes through, and in account-server mode the
 * external provider buttons are hidden. The flags _showingMenu and _showingMenuDetail record which
 * of three pages (login, menu, menu detail) is visible, and the Enter, Escape and menu-button
 * routing depends on them. Window size is recomputed from a fixed design size and the UI scale at
 * startup, on DPI or display changes, and after text-size changes.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using InRef.Models.Auth;
using InRef.Services;
using InRef.Services.Auth;
using InRef.Systems.Authentication.Presentation;

namespace InRef.Windows;

public partial class LoginWindow : Window
{
   /// <summary>
   /// The change callback persists the value, so any assignment that differs from the current value
   /// is saved to user preferences.
   /// </summary>
   public static readonly DependencyProperty ReduceMotionProperty = DependencyProperty.Register(nameof(ReduceMotion), typeof(bool), typeof(LoginWindow), new FrameworkPropertyMetadata(false,
        OnReduceMotionChanged));

   public bool ReduceMotion
   {
      get => (bool)GetValue(ReduceMotionProperty);
      set => SetValue(ReduceMotionProperty, value);
   }

   public LoginWindow()
   {
      InitializeComponent();
      // The default is false, so this assignment fires OnReduceMotionChanged only when the stored
      // preference is true. The status text is then skipped because IsLoaded is still false.
      ReduceMotion = UserPreferencesService.Current.ReduceMotion;
      // Sizing runs now and again in OnSourceInitialized, once the window has a native handle.
      ConfigureResponsiveWindowSize();
      SourceInitialized += OnSourceInitialized;
      DpiChanged += OnDpiChanged;
      // SystemEvents is static, so this subscription keeps the window reachable until OnClosed
      // removes it.
      Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
      _viewModel = new LoginViewModel();
      DataContext = _viewModel;
      // This must follow the creation of _viewModel, because it reads _viewModel.ClearError as a
      // callback.
      _passwordField = new PasswordFieldController(PasswordBox, PasswordPlaceholder, _viewModel.ClearError);
      PopulateMenuInformation();
      RefreshMenuSettings();

      if (AuthServiceRegistry.Mode == AuthServiceMode.SignedOutFree)
      {
         SignInButton.Content = "Continue without account";
         ErrorText.Text = "Account services are not configured. Local boards remain available in Free mode.";
      }
      else if (AuthServiceRegistry.Mode == AuthServiceMode.AccountServer)
      {
         // Account-server mode offers email sign-in only, so the provider buttons are hidden and
         // the method selector is locked to "Email".
         ExternalSignInDivider.Visibility = Visibility.Collapsed;
         GoogleSignInButton.Visibility = Visibility.Collapsed;
         MicrosoftSignInButton.Visibility = Visibility.Collapsed;
         PreferredMethodSelector.Content = "Email";
         PreferredMethodSelector.IsEnabled = false;
      }

      // Initial focus is deferred to Loaded, because elements cannot take keyboard focus before
      // the window is shown.
      Loaded += OnLoaded;
   }
   private static void OnReduceMotionChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
   {
      if (dependencyObject is LoginWindow window && e.NewValue is bool reduceMotion)
      {
         UserPreferencesService.Current.ReduceMotion = reduceMotion;
         UserPreferencesService.Save();

         // The IsLoaded check keeps the constructor's initial assignment from writing a status
         // message.
         if (window.MenuStatusText is not null && window.IsLoaded)
         {
            window.MenuStatusText.Text = reduceMotion ? "Decorative motion reduced." : "Decorative motion enabled.";
         }
      }
   }
   private void OnLoaded(object sender, RoutedEventArgs e)
   {
      FocusPreferredSignInMethod();
   }

   private const double DesignWindowWidth = 440;
   private const double DesignWindowHeight = 540;

   private void ConfigureResponsiveWindowSize()
   {
      // Passes the 440 by 540 design size and the current UI scale, so the window grows with the
      // chosen text size.
      EntryWindowLayout.FitAndCenter(this, DesignWindowWidth, DesignWindowHeight,
        UiScaleService.Instance.UiScale);
   }

   private void OnSourceInitialized(object sender, EventArgs e)
   {
      ConfigureResponsiveWindowSize();
   }

   private void OnDpiChanged(object sender, DpiChangedEventArgs e)
   {
      // BeginInvoke at Loaded priority defers the resize until the dispatcher has run the pending
      // layout work from the DPI change.
      Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(ConfigureResponsiveWindowSize));
   }

   private void OnDisplaySettingsChanged(object sender, EventArgs e)
   {
      // BeginInvoke also marshals the resize onto this window's dispatcher, whichever thread
      // raises the system event.
      Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(ConfigureResponsiveWindowSize));
   }

   private void OnCardContentSizeChanged(object sender, SizeChangedEventArgs e)
   {
      // The clip is rebuilt at each new size so the content keeps rounded corners with a radius of
      // 9 that match the card.
      CardContent.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 9, 9);
   }

   private void OnPreviewKeyDown(object sender, KeyEventArgs e)
   {
      // Enter submits only on the login page. On the menu pages the key is left for the focused
      // button.
      if (e.Key == Key.Enter && !_showingMenu)
      {
         Submit();
         e.Handled = true;
         return;
      }

      // Escape steps back one level: from detail to menu, from menu to login, and from login it
      // cancels the dialog.
      if (e.Key == Key.Escape)
      {
         if (_showingMenuDetail) ShowMenuPage();
         else if (_showingMenu) ShowLoginPage();
         else CancelAndClose();

         e.Handled = true;
      }
   }

   private void OnSignInClick(object sender, RoutedEventArgs e) => Submit();

   private void OnMenuClick(object sender, RoutedEventArgs e)
   {
      if (_showingMenuDetail) ShowMenuPage();
      else if (_showingMenu) ShowLoginPage();
      else ShowMenuPage();

      e.Handled = true;
   }

   private void OnBackToLoginClick(object sender, RoutedEventArgs e) => ShowLoginPage();

   /// <summary>
   /// The menu button's tooltip, tag and automation name switch so the same button acts and reads
   /// as "back".
   /// </summary>
   private void ShowMenuPage()
   {
      _showingMenu = true;
      _showingMenuDetail = false;
      LoginPage.Visibility = Visibility.Collapsed;
      MenuDetailPage.Visibility = Visibility.Collapsed;
      MenuPage.Visibility = Visibility.Visible;
      LoginMenuButton.ToolTip = "Back to sign in";
      LoginMenuButton.Tag = "Back";
      AutomationProperties.SetName(LoginMenuButton, "Back to sign in");
      TextSizeSelector.Focus();
   }

   private void ShowLoginPage()
   {
      _showingMenu = false;
      _showingMenuDetail = false;
      MenuPage.Visibility = Visibility.Collapsed;
      MenuDetailPage.Visibility = Visibility.Collapsed;
      LoginPage.Visibility = Visibility.Visible;
      LoginMenuButton.ToolTip = "Menu";
      LoginMenuButton.Tag = null;
      AutomationProperties.SetName(LoginMenuButton, "Open sign in menu");
      FocusPreferredSignInMethod();
   }

   /// <summary>
   /// In account-server mode the stored preference is ignored: focus goes to the email box when it
   /// is blank, otherwise to the password field.
   /// </summary>
   private void FocusPreferredSignInMethod()
   {
      if (AuthServiceRegistry.Mode == AuthServiceMode.AccountServer)
      {
         if (string.IsNullOrWhiteSpace(_viewModel.Email))
         {
            EmailBox.Focus();
            return;
         }

         _passwordField.Focus();
         return;
      }

      // A missing Auth section or preference falls back to "email". Matching ignores case, and any
      // unrecognised value takes the email/password branch.
      string preferredMethod = UserPreferencesService.Current.Auth?.PreferredSignInMethod ?? "email";
      if (string.Equals(preferredMethod, "google", StringComparison.OrdinalIgnoreCase))
      {
         GoogleSignInButton.Focus();
      }
      else if (string.Equals(preferredMethod, "microsoft", StringComparison.OrdinalIgnoreCase))
      {
         MicrosoftSignInButton.Focus();
      }
      else if (string.IsNullOrWhiteSpace(_viewModel.Email))
      {
         EmailBox.Focus();
      }
      else
      {
         _passwordField.Focus();
      }
   }

   private void RefreshMenuSettings()
   {
      double uiScale = UiScaleService.Instance.UiScale;
      // The thresholds 1.075 and 1.225 are the midpoints between the steps 1.00, 1.15 and 1.30, so
      // any scale maps to the label of its nearest step.
      TextSizeSelector.Content = uiScale >= 1.225 ? "Extra large" : uiScale >= 1.075 ? "Large" : "Standard";

      string preferred = UserPreferencesService.Current.Auth?.PreferredSignInMethod ?? "email";
      // The stored value is lowercased before matching, so "Google" and "google" both show
      // "Google".
      PreferredMethodSelector.Content = AuthServiceRegistry.Mode == AuthServiceMode.AccountServer ? "Email" : preferred.ToLowerInvariant() switch
      {
         "google" => "Google",
         "microsoft" => "Microsoft",
         _ => "Email"
      };
   }

   private void OnTextSizeClick(object sender, RoutedEventArgs e)
   {
      double current = UiScaleService.Instance.UiScale;
      // Cycles 1.00 → 1.15 → 1.30 → 1.00. A scale of 1.10, labelled "Large", is neither below
      // 1.075 nor at or above 1.225, so it moves to 1.30.
      double next = current switch
      {
         < 1.075 => 1.15,
         < 1.225 => 1.30,
         _ => 1.00
      };

      UiScaleService.Instance.SetUiScale(next);
      ConfigureResponsiveWindowSize();
      // The label is refreshed before the status line, because the status line reads
      // TextSizeSelector.Content.
      RefreshMenuSettings();
      MenuStatusText.Text = $"Text size set to {TextSizeSelector.Content}.";
   }

   private void OnPreferredMethodClick(object sender, RoutedEventArgs e)
   {
      AuthPreferences? auth = UserPreferencesService.Current.Auth;
      if (auth is null) return;

      // Matching here is exact. Any value other than lowercase "email" or "google", including
      // null, moves to "email".
      auth.PreferredSignInMethod = auth.PreferredSignInMethod switch
      {
         "email" => "google",
         "google" => "microsoft",
         _ => "email"
      };

      UserPreferencesService.Save();
      RefreshMenuSettings();
      MenuStatusText.Text = $"Default sign-in method set to {PreferredMethodSelector.Content}.";
   }

   private void OnClearRememberedAccountClick(object sender, RoutedEventArgs e)
   {
      AuthPreferences? auth = UserPreferencesService.Current.Auth;
      if (auth is null) return;

      // The remembered account fields and the bound Email are cleared together and then saved, so
      // none of them comes back on the next launch.
      auth.RememberedEmail = string.Empty;
      auth.LastSignedInEmail = string.Empty;
      auth.LastKnownAccountId = string.Empty;
      auth.LastKnownEdition = string.Empty;
      auth.LastEntitlementSyncUtc = null;
      _viewModel.Email = string.Empty;
      UserPreferencesService.Save();
      MenuStatusText.Text = "Remembered account details cleared.";
   }

   private void OnTroubleshootClick(object sender, RoutedEventArgs e)
   {
      bool stubs = AuthServiceRegistry.UsesDevelopmentStubs;
      ProviderStatusText.Text = stubs ? "SETUP REQUIRED" : "CONFIGURED";
      ProviderStatusDescription.Text = stubs
        ? "Google, Microsoft, recovery and account creation need a configured OAuth service."
        : "An external authentication service is configured for this build.";

      // Exactly one of the three detail panels is shown, because ShowMenuDetail hides the others
      // first.
      ShowMenuDetail("Troubleshoot sign-in", "Local checks for this sign-in window.", TroubleshootPanel);
   }

   private void OnPrivacyClick(object sender, RoutedEventArgs e)
   {
      ShowMenuDetail("Privacy & security", "How this sign-in window handles local information.", PrivacyPanel);
   }

   private void OnAboutClick(object sender, RoutedEventArgs e)
   {
      ShowMenuDetail("About InRef", "Product and version information.", AboutPanel);
   }

   private void ShowMenuDetail(string title, string subtitle, FrameworkElement panel)
   {
      _showingMenu = true;
      _showingMenuDetail = true;
      LoginPage.Visibility = Visibility.Collapsed;
      MenuPage.Visibility = Visibility.Collapsed;
      MenuDetailPage.Visibility = Visibility.Visible;
      // All three panels are hidden before the requested one is shown, so panels from earlier
      // visits don't stay visible.
      TroubleshootPanel.Visibility = Visibility.Collapsed;
      PrivacyPanel.Visibility = Visibility.Collapsed;
      AboutPanel.Visibility = Visibility.Collapsed;
      panel.Visibility = Visibility.Visible;
      MenuDetailTitle.Text = title;
      MenuDetailSubtitle.Text = subtitle;
      LoginMenuButton.ToolTip = "Back to settings";
      LoginMenuButton.Tag = "Back";
      AutomationProperties.SetName(LoginMenuButton, "Back to settings");
      // Focus moves to the back button, so keyboard users land on the control that returns to the
      // menu.
      LoginMenuButton.Focus();
   }

   private void PopulateMenuInformation()
   {
      var assembly = System.Reflection.Assembly.GetExecutingAssembly();
      var informational = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Trim();
      // Removes build metadata after '+', for example "1.2.3+abc" becomes "1.2.3". Because
      // plusIndex must be greater than 0, a string that starts with '+' is kept whole.
      int plusIndex = informational?.IndexOf('+') ?? -1;
      if (plusIndex > 0) informational = informational![..plusIndex];

      MenuVersionText.Text = "Alpha 0.01 — Closed Alpha";
      // If there is no informational version, the assembly version is used, and if that is missing
      // too, "unavailable".
      MenuBuildText.Text = $"Build {(string.IsNullOrWhiteSpace(informational) ? assembly.GetName().Version?.ToString() ?? "unavailable" : informational)}";
      MenuCopyrightText.Text = $"© {DateTime.Now.Year} Prisavan Studios. All rights reserved.";
   }

   private void Submit()
   {
      // In Free mode no credentials are checked: the dialog closes with true at once.
      if (AuthServiceRegistry.Mode == AuthServiceMode.SignedOutFree)
      {
         _passwordField.Clear();
         DialogResult = true;
         Close();
         return;
      }

      // The using disposes the password copy when Submit returns, on both the failure and the
      // success path.
      using var password = _passwordField.CopyPassword();
      if (!_viewModel.TrySignIn(password))
      {
         // Focus moves to the field the view model flagged. The email text is selected so it can
         // be retyped directly.
         if (_viewModel.ValidationField == LoginValidationField.Email)
         {
            EmailBox.Focus();
            EmailBox.SelectAll();
         }
         else if (_viewModel.ValidationField == LoginValidationField.Password)
         {
            _passwordField.Focus(true);
         }

         return;
      }

      _passwordField.Clear();
      DialogResult = true;
      Close();
   }

   private void OnGoogleSignInClick(object sender, RoutedEventArgs e)
   {
      // The typed password is cleared before the provider attempt, even if that attempt fails.
      _passwordField.Clear();
      if (!_viewModel.TrySignInWithGoogle())
      {
         return;
      }

      DialogResult = true;
      Close();
   }

   private void OnMicrosoftSignInClick(object sender, RoutedEventArgs e)
   {
      _passwordField.Clear();
      if (!_viewModel.TrySignInWithMicrosoft())
      {
         return;
      }

      DialogResult = true;
      Close();
   }

   private void OnCreateAccountClick(object sender, RoutedEventArgs e)
   {
      // In account-server mode a child dialog opens, prefilled with the entered email. Its success
      // also closes this window with true.
      if (AuthServiceRegistry.Mode == AuthServiceMode.AccountServer)
      {
         _passwordField.Clear();
         var dialog = new CreateAccountWindow(_viewModel.Email) { Owner = this };
         if (dialog.ShowDialog() != true) return;
         DialogResult = true;
         Close();
      }
      else
      {
         _viewModel.BeginAccountCreation();
      }
   }

   private void OnForgotPasswordClick(object sender, RoutedEventArgs e)
   {
      _viewModel.BeginPasswordReset();
   }

   private void OnCredentialInputChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
   {
      // The null-conditional covers calls made before the constructor assigns _viewModel after
      // InitializeComponent.
      _viewModel?.ClearError();
   }

   private void OnCancelClick(object sender, RoutedEventArgs e) => CancelAndClose();

   private void CancelAndClose()
   {
      _passwordField.Clear();
      DialogResult = false;
      Close();
   }

   /// <summary>
   /// Detaching the static DisplaySettingsChanged handler lets the closed window be collected.
   /// Disposing the controller releases the password field's state.
   /// </summary>
   protected override void OnClosed(EventArgs e)
   {
      Loaded -= OnLoaded;
      SourceInitialized -= OnSourceInitialized;
      DpiChanged -= OnDpiChanged;
      Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
      _passwordField.Dispose();
      base.OnClosed(e);
   }

   private readonly LoginViewModel _viewModel;
   private readonly PasswordFieldController _passwordField;
   /// <summary>
   /// True while the menu or a menu detail page is shown; it stops Enter from submitting.
   /// </summary>
   private bool _showingMenu;
   /// <summary>
   /// True only while a detail panel is shown; it makes Escape and the menu button return to the
   /// menu instead of the login page.
   /// </summary>
   private bool _showingMenuDetail;
}

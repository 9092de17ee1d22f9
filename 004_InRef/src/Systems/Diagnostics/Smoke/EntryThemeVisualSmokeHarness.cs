/*
 * Runs a command-line visual smoke test of the sign-in, account-creation and startup splash
 * windows under the light-arc and dark-arc themes, writing PNG captures and a JSON report to an
 * output directory. TryRunFromArgs detects the switch and calls Run. Run first checks how theme
 * ids fall back to the default, then calls CaptureTheme once per theme, and finally compares the
 * two results. CaptureTheme shows each window at a large negative position, reads colors from
 * named elements' brushes, checks luminance and contrast with sRGB formulas, and renders each
 * window to a bitmap. Any failed check throws through Require and aborts the run; the
 * application's shutdown mode and theme are restored in a finally block, and a failure report
 * replaces the normal one.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Models;
using InRef.Services;
using InRef.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Captures fully themed authentication entry surfaces through native WPF
/// dispatcher rendering.
/// </summary>
public static class EntryThemeVisualSmokeHarness
{
  public const string CommandLineSwitch = "--entry-theme-visual-smoke";

  /// <summary>
  /// Describes one saved PNG: its path, its pixel size (equal to the window size in
  /// device-independent units at 96 DPI), its file length, the lowercase hex SHA-256 of the file,
  /// and the lowest alpha found in the checked interior, which is null for captures without an
  /// interior check.
  /// </summary>
  private sealed record CaptureReport(
      string Path,
      int Width,
      int Height,
      long ByteLength,
      string Sha256,
      byte? MinimumInteriorAlpha);
  /// <summary>
  /// Per-theme results. Luminances are sRGB relative luminance from 0 to 1, and contrasts are
  /// ratios from 1 to 21. The boolean fields are only ever set to true, because CaptureTheme builds
  /// this record only after every check they name has passed.
  /// </summary>
  private sealed record ThemeCaptureReport(
      string ThemeId,
      CaptureReport Login,
      CaptureReport CreateAccount,
      CaptureReport Splash,
      double LoginCardLuminance,
      double LoginInputLuminance,
      double LoginTextLuminance,
      double LoginTextContrast,
      double LoginPrimaryContrast,
      double CreateAccountCardLuminance,
      bool CreateAccountSurfaceOpaque,
      bool CreateAccountOwnedByLogin,
      bool CreateAccountSecurityNoteUnclipped,
      bool CreateAccountPasswordRevealVerified,
      bool CreateAccountPasswordsClearedOnClose,
      double SplashCardLuminance,
      double SplashTextLuminance,
      double SplashTextContrast);
  /// <summary>
  /// Top-level JSON report. Passed and CapturesDiffer are true in every instance built, since any
  /// failed check throws before construction.
  /// </summary>
  private sealed record SmokeReport(
      bool Passed,
      DefaultSelectionReport Defaults,
      ThemeCaptureReport Light,
      ThemeCaptureReport Dark,
      bool CapturesDiffer);

  /// <summary>
  /// Returns false, leaving exitCode 0, when the switch is absent. Once the switch is present it
  /// returns true whether the smoke passed or failed; the outcome is carried by exitCode, which is
  /// 0 on a pass and 1 on any exception.
  /// </summary>
  public static bool TryRunFromArgs(string[] args, out int exitCode)
  {
    exitCode = 0;
    // A null args array is treated as empty, so FindIndex yields -1 and the method returns false.
    var normalizedArgs = args ?? [];
    var switchIndex = Array.FindIndex(
        normalizedArgs,
        value => string.Equals(value, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
    if (switchIndex < 0)
      return false;

    // Example: ["--entry-theme-visual-smoke", "out"] captures into the full path of out, resolved
    // against the current directory. ["--entry-theme-visual-smoke", "--other"], or a switch at the
    // end of the list, falls back to the generated diagnostics path.
    var hasOutput = switchIndex + 1 < normalizedArgs.Length
        && !normalizedArgs[switchIndex + 1].StartsWith("--", StringComparison.Ordinal);
    var outputDirectory = hasOutput
        ? Path.GetFullPath(normalizedArgs[switchIndex + 1])
        : GeneratedArtifactPaths.Diagnostics("entry-theme-visual-smoke");

    try
    {
      Directory.CreateDirectory(outputDirectory);
      var report = Run(outputDirectory);
      // The report is written only after Run returns, so a passing report exists only for a run in
      // which every check succeeded.
      WriteJson(Path.Combine(outputDirectory, "entry-theme-visual-smoke-report.json"), report);
      Console.WriteLine("ENTRY THEME VISUAL SMOKE PASSED: " + outputDirectory);
    }
    catch (Exception exception)
    {
      // Writes a failure report under the same file name, so a passing report left in this
      // directory by an earlier run is replaced.
      TryWriteFailure(outputDirectory, exception);
      Console.Error.WriteLine($"ENTRY THEME VISUAL SMOKE FAILED: {exception}");
      exitCode = 1;
    }

    return true;
  }

  private static SmokeReport Run(string outputDirectory)
  {
    // Fails at once when no Application exists; the exception reaches TryRunFromArgs and becomes a
    // failure report.
    var app = Application.Current
        ?? throw new InvalidOperationException("Entry theme visual smoke requires a live WPF Application.");
    // The shutdown mode and theme are captured before anything changes, so the finally block can
    // put both back.
    var originalShutdownMode = app.ShutdownMode;
    var originalThemeId = ThemeManager.CurrentThemeId;
    var originalTheme = ThemeManager.TryLoadThemeById(originalThemeId);

    try
    {
      // With explicit shutdown, closing the sign-in and splash windows during the captures cannot
      // end the application, even if one of them is its main or last window.
      app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
      // Runs before the captures because it changes the current theme to the default; each
      // CaptureTheme call then applies its own theme.
      var defaults = ValidateDefaultSelection();
      var light = CaptureTheme("light-arc", isLight: true, outputDirectory);
      var dark = CaptureTheme("dark-arc", isLight: false, outputDirectory);

      // Identical hashes would mean the theme change produced the same pixels, since any differing
      // pixel data yields a different PNG file.
      Require(!string.Equals(light.Login.Sha256, dark.Login.Sha256, StringComparison.Ordinal),
              "The Light and Dark login captures were byte-identical.");
      Require(!string.Equals(light.Splash.Sha256, dark.Splash.Sha256, StringComparison.Ordinal),
              "The Light and Dark splash captures were byte-identical.");
      Require(!string.Equals(light.CreateAccount.Sha256, dark.CreateAccount.Sha256, StringComparison.Ordinal),
              "The Light and Dark account-creation captures were byte-identical.");
      // ValidatePalette already bounds the login and splash cards at 0.7 or more in Light and 0.25
      // or less in Dark, so this strict gap of more than 0.45 matters most for the
      // account-creation card, which that method never checks. Example: light 0.92 against dark
      // 0.03 passes; light 0.60 against dark 0.20 fails.
      Require(light.LoginCardLuminance > dark.LoginCardLuminance + 0.45,
              "The login card did not materially change luminance between Light and Dark.");
      Require(light.CreateAccountCardLuminance > dark.CreateAccountCardLuminance + 0.45,
              "The account-creation card did not materially change luminance between Light and Dark.");
      Require(light.SplashCardLuminance > dark.SplashCardLuminance + 0.45,
              "The splash card did not materially change luminance between Light and Dark.");

      return new SmokeReport(Passed: true, defaults, light, dark, CapturesDiffer: true);
    }
    finally
    {
      try
      {
        // Prefers the theme object loaded before the run. When it could not be loaded, this
        // reapplies the saved id, or the user preference's id when the saved id is blank.
        if (originalTheme is not null)
          ThemeManager.ApplyTheme(originalTheme);
        else
          ThemeManager.ApplyThemeById(string.IsNullOrWhiteSpace(originalThemeId)
              ? UserPreferencesService.Current.ThemeId
              : originalThemeId);
      }
      catch
      {
        // Preserve the primary validation result when theme restoration fails.
      }

      // Restored outside the inner try, so it runs even when theme restoration throws.
      app.ShutdownMode = originalShutdownMode;
    }
  }

  /// <summary>
  /// Records the theme ids observed by ValidateDefaultSelection. BlankFallbackThemeId holds the
  /// catalog default, which the check in that method proved equal to the id applied for a blank
  /// input.
  /// </summary>
  private sealed record DefaultSelectionReport(
      string CleanProfileThemeId,
      string LegacyProfileThemeId,
      string ExplicitDarkThemeId,
      string BlankFallbackThemeId,
      string MissingFallbackThemeId);

  /// <summary>
  /// Proves the built-in default theme is selected for clean, legacy, blank and
  /// unavailable preferences while an explicit Dark selection is preserved.
  /// </summary>
  private static DefaultSelectionReport ValidateDefaultSelection()
  {
    // The preference model's default and the theme catalog's default must agree; otherwise the
    // later comparisons against the catalog default would test a different value.
    Require(string.Equals(UserPreferences.DefaultThemeId, AppThemeCatalog.DefaultThemeId, StringComparison.Ordinal),
            $"Built-in default theme is '{UserPreferences.DefaultThemeId}', expected '{AppThemeCatalog.DefaultThemeId}'.");

    var cleanProfile = new UserPreferences();
    Require(string.Equals(cleanProfile.ThemeId, AppThemeCatalog.DefaultThemeId, StringComparison.Ordinal),
            $"A clean preference model selected '{cleanProfile.ThemeId}' instead of Charcoal.");

    // An empty JSON object has no themeId property, so the deserialized ThemeId comes from the
    // model's own default.
    var legacyProfile = JsonSerializer.Deserialize<UserPreferences>("{}")
        ?? throw new InvalidDataException("An empty legacy preference document did not deserialize.");
    Require(string.Equals(legacyProfile.ThemeId, AppThemeCatalog.DefaultThemeId, StringComparison.Ordinal),
            $"A legacy preference document without themeId selected '{legacyProfile.ThemeId}' instead of Charcoal.");

    var explicitDark = JsonSerializer.Deserialize<UserPreferences>(
        "{\"themeId\":\"dark-arc\"}")
        ?? throw new InvalidDataException("An explicit Dark preference document did not deserialize.");
    Require(string.Equals(explicitDark.ThemeId, "dark-arc", StringComparison.Ordinal),
            "An explicit persisted Dark selection was not preserved.");

    // These two calls change the application's current theme; Run restores the original theme
    // afterwards in its finally block.
    ThemeManager.ApplyThemeById(string.Empty);
    Require(string.Equals(ThemeManager.CurrentThemeId, AppThemeCatalog.DefaultThemeId, StringComparison.Ordinal),
            $"A blank theme id did not resolve to the Charcoal default.");
    // An id absent from the catalog must also resolve to the default.
    ThemeManager.ApplyThemeById("missing-entry-theme-smoke");
    Require(string.Equals(ThemeManager.CurrentThemeId, AppThemeCatalog.DefaultThemeId, StringComparison.Ordinal),
            $"An unavailable theme id did not resolve to the Charcoal default.");

    return new DefaultSelectionReport(
        cleanProfile.ThemeId,
        legacyProfile.ThemeId,
        explicitDark.ThemeId,
        AppThemeCatalog.DefaultThemeId,
        ThemeManager.CurrentThemeId);
  }

  /// <summary>
  /// Applies one theme, then checks and captures the three windows in a fixed order: sign-in, then
  /// account creation owned by sign-in, then the splash after both are closed. The finally block
  /// closes whatever is still open, so an exception at any step leaves no window behind for the
  /// next theme.
  /// </summary>
  private static ThemeCaptureReport CaptureTheme(
      string themeId,
      bool isLight,
      string outputDirectory)
  {
    ThemeManager.ApplyThemeById(themeId);
    Require(string.Equals(ThemeManager.CurrentThemeId, themeId, StringComparison.Ordinal),
            $"ThemeManager applied '{ThemeManager.CurrentThemeId}' instead of '{themeId}'.");

    // Nullable so the finally block can tell which windows were created and are still open; each
    // is reset to null right after a successful close.
    LoginWindow? login = null;
    CreateAccountWindow? createAccount = null;
    StartupSplashWindow? splash = null;

    try
    {
      login = PrepareWindow(new LoginWindow());
      ShowOffScreen(login);
      ValidateWordmark("login", login.LoginWordmarkText.Text);
      ValidateWordmark("login settings", login.LoginMenuWordmarkText.Text);
      ValidateWordmark("login detail", login.LoginMenuDetailWordmarkText.Text);
      // Colors are read from the named elements' brushes rather than from rendered pixels, and
      // translucent ones are flattened over white.
      var loginCard = RepresentativeColor(login.CardBorder.Background);
      var loginInput = RepresentativeColor(login.EmailInputBorder.Background);
      var loginText = RepresentativeColor(login.EmailBox.Foreground);
      var loginPrimaryFill = RepresentativeColor(login.SignInButton.Background);
      var loginPrimaryText = RepresentativeColor(login.SignInButton.Foreground);
      // The email box's text is judged against the input field's background, the surface it sits
      // on.
      ValidatePalette("login", isLight, loginCard, loginInput, loginText);
      // The sign-in button is checked separately because its text sits on its own fill; 4.5:1 is
      // the same minimum that ValidatePalette uses.
      var loginPrimaryContrast = ContrastRatio(loginPrimaryText, loginPrimaryFill);
      Require(loginPrimaryContrast >= 4.5,
              $"The {themeId} primary login button contrast was {loginPrimaryContrast:0.##}:1; expected at least 4.5:1.");

      var loginReport = CaptureWindow(
          login,
          Path.Combine(outputDirectory, "login-" + (isLight ? "light" : "dark") + ".png"));

      createAccount = PrepareWindow(new CreateAccountWindow("designer@example.com"));
      // Owner is assigned before showing; the check below confirms it after the window is loaded.
      createAccount.Owner = login;
      ShowOffScreen(createAccount);
      Require(createAccount.Owner == login,
              "The account-creation window was not owned by the sign-in window.");
      var accountRoot = createAccount.Content as FrameworkElement
          ?? throw new InvalidOperationException("The account-creation window did not expose a root surface.");
      // Located by the start of its text because no named field reaches the note. The search only
      // sees the visual tree, which exists once the window has been shown.
      var accountSecurityNote = FindVisualDescendant<TextBlock>(
          accountRoot,
          text => text.Text.StartsWith("Your password is sent only", StringComparison.Ordinal))
          ?? throw new InvalidOperationException("The account-creation security note was not found.");
      ValidateTextIsNotVerticallyClipped("account-creation security note", accountSecurityNote);
      // The root must be a Border with a fully opaque background; any other root type throws here.
      var accountCard = RepresentativeOpaqueColor(
          "account-creation",
          accountRoot is Border accountSurface
              ? accountSurface.Background
              : throw new InvalidOperationException(
                  "The account-creation root surface was "
                  + accountRoot.GetType().Name
                  + ", expected Border."));
      // Passing the root enables the pixel-level opacity check on this capture; the sign-in and
      // splash captures skip it and report a null minimum alpha.
      var createAccountReport = CaptureWindow(
          createAccount,
          Path.Combine(outputDirectory, "create-account-" + (isLight ? "light" : "dark") + ".png"),
          accountRoot);
      // Runs after the capture, so the screenshot shows the password fields in their initial
      // hidden state.
      ValidatePasswordReveal(createAccount);
      createAccount.Close();
      // Checked after Close because closing must empty the fields, and ValidatePasswordReveal has
      // just left values in both password boxes.
      Require(
          createAccount.PasswordBox.Password.Length == 0
              && createAccount.ConfirmPasswordBox.Password.Length == 0
              && createAccount.PasswordRevealBox.Text.Length == 0
              && createAccount.ConfirmPasswordRevealBox.Text.Length == 0,
          "Closing account creation retained password field contents.");
      // Cleared so the finally block does not close this window a second time.
      createAccount = null;
      // A short pump lets the dispatcher process the close before the next window is handled.
      PumpDispatcher(TimeSpan.FromMilliseconds(30));

      // The sign-in window is closed before the splash is shown, so the splash is captured alone.
      login.Close();
      login = null;
      PumpDispatcher(TimeSpan.FromMilliseconds(30));

      splash = PrepareWindow(new StartupSplashWindow());
      // Gives the status line content before showing, so the capture includes text drawn with the
      // measured StatusText foreground.
      splash.SetStatus("Verifying " + (isLight ? "Light" : "Dark") + " startup theme...");
      ShowOffScreen(splash);
      ValidateWordmark("splash", splash.SplashWordmarkText.Text);
      var splashCard = RepresentativeColor(splash.CardBorder.Background);
      var splashText = RepresentativeColor(splash.StatusText.Foreground);
      // The splash has no input field, so its card is passed as the control color, and the
      // contrast check compares the status text with the card.
      ValidatePalette("splash", isLight, splashCard, splashCard, splashText);

      var splashReport = CaptureWindow(
          splash,
          Path.Combine(outputDirectory, "splash-" + (isLight ? "light" : "dark") + ".png"));

      // Reaching this point means every Require above passed, which is why the boolean fields are
      // set to true.
      return new ThemeCaptureReport(
          themeId,
          loginReport,
          createAccountReport,
          splashReport,
          LoginCardLuminance: RelativeLuminance(loginCard),
          LoginInputLuminance: RelativeLuminance(loginInput),
          LoginTextLuminance: RelativeLuminance(loginText),
          LoginTextContrast: ContrastRatio(loginText, loginInput),
          LoginPrimaryContrast: loginPrimaryContrast,
          CreateAccountCardLuminance: RelativeLuminance(accountCard),
          CreateAccountSurfaceOpaque: true,
          CreateAccountOwnedByLogin: true,
          CreateAccountSecurityNoteUnclipped: true,
          CreateAccountPasswordRevealVerified: true,
          CreateAccountPasswordsClearedOnClose: true,
          SplashCardLuminance: RelativeLuminance(splashCard),
          SplashTextLuminance: RelativeLuminance(splashText),
          SplashTextContrast: ContrastRatio(splashText, splashCard));
    }
    finally
    {
      // Each close is guarded separately so one failing close does not stop the others; the
      // original exception, if any, still propagates.
      try { createAccount?.Close(); } catch { }
      try { login?.Close(); } catch { }
      try { splash?.Close(); } catch { }
      PumpDispatcher(TimeSpan.FromMilliseconds(30));
    }
  }

  /// <summary>
  /// Verifies both account password fields have an independent eye and
  /// ordinary revealed editing behavior without exposing either value by default.
  /// </summary>
  private static void ValidatePasswordReveal(CreateAccountWindow window)
  {
    // Both reveal boxes must start collapsed, so neither value is shown until the user asks for
    // it.
    Require(window.PasswordRevealBox.Visibility == Visibility.Collapsed
            && window.ConfirmPasswordRevealBox.Visibility == Visibility.Collapsed,
            "Account passwords were revealed by default.");
    // The same sequence runs for the password pair and the confirmation pair, each with its own
    // box, reveal box and eye button.
    foreach (var (passwordBox, revealBox, revealButton) in new[]
    {
      (window.PasswordBox, window.PasswordRevealBox, window.PasswordRevealButton),
      (window.ConfirmPasswordBox, window.ConfirmPasswordRevealBox, window.ConfirmPasswordRevealButton),
    })
    {
      // Sets a value, reveals it and requires the reveal box to show it while the password box is
      // hidden. It then edits the revealed text and requires the password box to follow.
      passwordBox.Password = "Synthetic test password";
      revealButton.IsChecked = true;
      Require(revealBox.Visibility == Visibility.Visible
              && passwordBox.Visibility == Visibility.Collapsed
              && revealBox.Text == "Synthetic test password",
              "The account password eye did not reveal its current value.");
      revealBox.Text = "Edited synthetic password";
      Require(passwordBox.Password == "Edited synthetic password",
              "Editing a revealed password did not update the submitted password.");
      // Hiding must empty the reveal box, keep the edited value in the password box, and leave no
      // undo history that could bring back the revealed text.
      revealButton.IsChecked = false;
      Require(revealBox.Visibility == Visibility.Collapsed
              && revealBox.Text.Length == 0
              && passwordBox.Visibility == Visibility.Visible
              && passwordBox.Password == "Edited synthetic password",
              "Hiding a password lost its value or retained revealed text.");
      Require(!revealBox.CanUndo,
              "The revealed password retained an undo history.");
    }

    // With only the first eye checked, the confirmation field must stay hidden, showing that the
    // two eyes act independently. Checking the second eye as well leaves both eyes checked when
    // CaptureTheme then closes the window and requires all four fields to be empty.
    window.PasswordRevealButton.IsChecked = true;
    Require(window.ConfirmPasswordRevealBox.Visibility == Visibility.Collapsed,
            "The password eye also revealed the confirmation field.");
    window.ConfirmPasswordRevealButton.IsChecked = true;
  }

  /// <summary>
  /// A manual startup location makes Left and Top take effect, placing the window at a large
  /// negative position. It is shown without activation or a taskbar entry, so the run does not take
  /// focus. Returns the same window, so construction and setup fit in one expression.
  /// </summary>
  private static T PrepareWindow<T>(T window) where T : Window
  {
    window.WindowStartupLocation = WindowStartupLocation.Manual;
    window.Left = -32000;
    window.Top = -32000;
    window.ShowActivated = false;
    window.ShowInTaskbar = false;
    return window;
  }

  /// <summary>
  /// Shows the window and pumps 80 ms so its load work can run. It then reapplies the negative
  /// position, undoing any move made while showing, forces layout, and waits until work queued at
  /// Render priority or above has run.
  /// </summary>
  private static void ShowOffScreen(Window window)
  {
    window.Show();
    PumpDispatcher(TimeSpan.FromMilliseconds(80));
    window.Left = -32000;
    window.Top = -32000;
    window.UpdateLayout();
    window.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));

    Require(window.IsLoaded && window.IsVisible,
            window.GetType().Name + " did not reach its loaded, visible state.");
    Require(PresentationSource.FromVisual(window) is not null,
            window.GetType().Name + " was not connected to an HWND presentation source.");
  }

  /// <summary>
  /// Light themes need card and control luminance of at least 0.7 with text at most 0.25; dark
  /// themes need card and control at most 0.25 with text at least 0.35. Both then need
  /// text-to-control contrast of at least 4.5:1. Example: text at 0.05 on a control at 0.80 gives
  /// (0.80 + 0.05) / (0.05 + 0.05) = 8.5:1.
  /// </summary>
  private static void ValidatePalette(
      string surface,
      bool isLight,
      Color card,
      Color control,
      Color text)
  {
    var cardLuminance = RelativeLuminance(card);
    var controlLuminance = RelativeLuminance(control);
    var textLuminance = RelativeLuminance(text);

    if (isLight)
    {
      Require(cardLuminance >= 0.7, $"The Light {surface} card luminance was only {cardLuminance:0.###}.");
      Require(controlLuminance >= 0.7, $"The Light {surface} control luminance was only {controlLuminance:0.###}.");
      Require(textLuminance <= 0.25, $"The Light {surface} text luminance was {textLuminance:0.###}; dark text was expected.");
    }
    else
    {
      Require(cardLuminance <= 0.25, $"The Dark {surface} card luminance was {cardLuminance:0.###}.");
      Require(controlLuminance <= 0.25, $"The Dark {surface} control luminance was {controlLuminance:0.###}.");
      Require(textLuminance >= 0.35, $"The Dark {surface} text luminance was {textLuminance:0.###}; light text was expected.");
    }

    var contrast = ContrastRatio(text, control);
    Require(contrast >= 4.5, $"The {surface} text/control contrast was {contrast:0.##}:1; expected at least 4.5:1.");
  }

  /// <summary>
  /// The comparison is ordinal, so any change of case or added whitespace fails.
  /// </summary>
  private static void ValidateWordmark(string surface, string wordmark)
  {
    Require(string.Equals(wordmark, "InRef", StringComparison.Ordinal),
            $"The {surface} wordmark was '{wordmark}', expected 'InRef'.");
  }

  /// <summary>
  /// Renders the whole window into a 96 DPI bitmap, so one pixel equals one device-independent
  /// unit. It optionally checks an interior surface for opacity, saves the PNG and reports its size
  /// and SHA-256. Example: a window 420.4 wide and 300 high yields a 421 × 300 bitmap; Math.Max
  /// turns a zero size into 1.
  /// </summary>
  private static CaptureReport CaptureWindow(
      Window window,
      string outputPath,
      FrameworkElement? opaqueInterior = null)
  {
    // Layout and pending render work are flushed first, so the bitmap reflects the current theme
    // values.
    window.UpdateLayout();
    window.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));

    var pixelWidth = Math.Max(1, (int)Math.Ceiling(window.ActualWidth));
    var pixelHeight = Math.Max(1, (int)Math.Ceiling(window.ActualHeight));
    var target = new RenderTargetBitmap(
        pixelWidth,
        pixelHeight,
        96,
        96,
        PixelFormats.Pbgra32);
    target.Render(window);
    // Freezing makes the bitmap read-only, so its pixels cannot change between the opacity check
    // and encoding.
    target.Freeze();

    var opaqueInteriorAlpha = opaqueInterior is null
        ? (byte?)null
        : ValidateOpaqueInterior(window, opaqueInterior, target);

    var encoder = new PngBitmapEncoder();
    encoder.Frames.Add(BitmapFrame.Create(target));
    using (var stream = File.Create(outputPath))
      encoder.Save(stream);

    // Reads the saved file back so the length and hash describe the exact bytes on disk; files
    // under 4,000 bytes are rejected.
    var bytes = File.ReadAllBytes(outputPath);
    Require(bytes.Length >= 4_000,
            $"Entry capture '{Path.GetFileName(outputPath)}' was unexpectedly small ({bytes.Length:N0} bytes).");

    return new CaptureReport(
        outputPath,
        pixelWidth,
        pixelHeight,
        bytes.LongLength,
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
        opaqueInteriorAlpha);
  }

  /// <summary>
  /// Finds a realized text descendant without depending on XAML names. The
  /// account card contains several visually similar explanatory lines, and its
  /// security note is the only text in this smoke that must remain unclipped.
  /// </summary>
  private static T? FindVisualDescendant<T>(DependencyObject root, Predicate<T> match)
      where T : DependencyObject
  {
    // Searches depth-first in pre-order: a child is tested before its own descendants and before
    // later siblings, so the first match in that order wins. Returns null when nothing matches.
    var childCount = VisualTreeHelper.GetChildrenCount(root);
    for (var i = 0; i < childCount; i++)
    {
      var child = VisualTreeHelper.GetChild(root, i);
      if (child is T typed && match(typed))
        return typed;

      var nested = FindVisualDescendant(child, match);
      if (nested is not null)
        return nested;
    }

    return null;
  }

  /// <summary>
  /// Measures the realized text at its final width and rejects any vertical
  /// clipping. Visual descendant bounds are not enough for TextBlock glyph
  /// ink, so compare the rendered height against the height a matching
  /// text block requires at the same width.
  /// </summary>
  private static void ValidateTextIsNotVerticallyClipped(string surface, TextBlock text)
  {
    // A zero-sized slot would make the width-based measurement below meaningless, so it fails
    // first.
    Require(text.ActualWidth > 0 && text.ActualHeight > 0,
            $"The {surface} did not receive a measurable layout slot.");

    // The copy is detached from the tree and given the same text, font, line and wrapping
    // settings, so its desired height is what the real block needs at that width.
    var measurement = new TextBlock
    {
      Text = text.Text,
      FontFamily = text.FontFamily,
      FontSize = text.FontSize,
      FontStretch = text.FontStretch,
      FontStyle = text.FontStyle,
      FontWeight = text.FontWeight,
      LineHeight = text.LineHeight,
      LineStackingStrategy = text.LineStackingStrategy,
      SnapsToDevicePixels = text.SnapsToDevicePixels,
      TextAlignment = text.TextAlignment,
      TextWrapping = text.TextWrapping,
      UseLayoutRounding = text.UseLayoutRounding,
    };
    TextOptions.SetTextFormattingMode(measurement, TextOptions.GetTextFormattingMode(text));
    TextOptions.SetTextHintingMode(measurement, TextOptions.GetTextHintingMode(text));
    TextOptions.SetTextRenderingMode(measurement, TextOptions.GetTextRenderingMode(text));
    // Infinite height lets the copy report its full height, and the 0.5 tolerance absorbs layout
    // rounding. Example: a rendered height of 38.4 passes against a required 38.8 but fails
    // against a required 39.2.
    measurement.Measure(new Size(text.ActualWidth, double.PositiveInfinity));

    var requiredHeight = measurement.DesiredSize.Height;
    Require(text.ActualHeight + 0.5 >= requiredHeight,
            $"The {surface} received {text.ActualHeight:0.##}px height but requires "
            + $"{requiredHeight:0.##}px at its rendered {text.ActualWidth:0.##}px width.");
  }

  /// <summary>
  /// Proves that the integrated window's interior probe lies within the
  /// card's rounded surface and remains completely opaque. A transparent or
  /// translucent card would make the owned login window visibly bleed through.
  /// </summary>
  private static byte ValidateOpaqueInterior(
      Window window,
      FrameworkElement surface,
      BitmapSource bitmap)
  {
    // The surface origin in window coordinates matches bitmap pixels because the capture is made
    // at 96 DPI. The probe is inset 14 pixels on each side. Right and bottom are clamped to no
    // less than left and top, so a small surface gives an empty rectangle that fails the check.
    // Example: origin (10.3, 20) and size 400 × 300 give columns 25 to 396 and rows 34 to 306,
    // exclusive at the far edge.
    var origin = surface.TranslatePoint(new Point(0, 0), window);
    var interiorLeft = Math.Clamp((int)Math.Ceiling(origin.X) + 14, 0, bitmap.PixelWidth);
    var interiorTop = Math.Clamp((int)Math.Ceiling(origin.Y) + 14, 0, bitmap.PixelHeight);
    var interiorRight = Math.Clamp((int)Math.Floor(origin.X + surface.ActualWidth) - 14, interiorLeft, bitmap.PixelWidth);
    var interiorBottom = Math.Clamp((int)Math.Floor(origin.Y + surface.ActualHeight) - 14, interiorTop, bitmap.PixelHeight);
    Require(interiorRight > interiorLeft && interiorBottom > interiorTop,
            "The account-creation card did not expose a measurable interior surface.");

    // Pbgra32 stores four bytes per pixel in blue, green, red, alpha order, so a row is width × 4
    // bytes and the alpha of pixel (x, y) sits at y × stride + x × 4 + 3.
    var stride = bitmap.PixelWidth * 4;
    var pixels = new byte[stride * bitmap.PixelHeight];
    bitmap.CopyPixels(pixels, stride, 0);

    // The bounds start at the opposite edges, so the Min and Max updates produce the bounding box
    // of translucent pixels for the failure message.
    var translucentPixels = 0;
    var firstTranslucentX = interiorRight;
    var firstTranslucentY = interiorBottom;
    var lastTranslucentX = interiorLeft;
    var lastTranslucentY = interiorTop;
    var minimumAlpha = (byte)255;

    for (var y = interiorTop; y < interiorBottom; y++)
    {
      for (var x = interiorLeft; x < interiorRight; x++)
      {
        var alpha = pixels[y * stride + x * 4 + 3];
        minimumAlpha = Math.Min(minimumAlpha, alpha);
        // Alpha 254 and 255 both pass; anything lower counts as translucent.
        if (alpha >= 254)
          continue;

        translucentPixels++;
        firstTranslucentX = Math.Min(firstTranslucentX, x);
        firstTranslucentY = Math.Min(firstTranslucentY, y);
        lastTranslucentX = Math.Max(lastTranslucentX, x);
        lastTranslucentY = Math.Max(lastTranslucentY, y);
      }
    }

    Require(translucentPixels == 0,
            $"The account-creation card contained {translucentPixels:N0} unsafe translucent interior pixels; "
            + $"minimum alpha {minimumAlpha}, bounds ({firstTranslucentX},{firstTranslucentY})-"
            + $"({lastTranslucentX},{lastTranslucentY}); the owned login window could bleed through it.");
    // The returned minimum is at least 254 here and is stored in the capture report.
    return minimumAlpha;
  }

  /// <summary>
  /// Rejects a missing brush, a brush whose opacity is off 1 by 0.0001 or more, a solid color with
  /// alpha below 255, a gradient with no stops or with any stop below alpha 255, and any other
  /// brush type. Only then is the averaged color returned.
  /// </summary>
  private static Color RepresentativeOpaqueColor(string surface, Brush? brush)
  {
    Require(brush is not null, $"The {surface} card background did not resolve to a brush.");
    Require(
        Math.Abs(brush!.Opacity - 1.0) < 0.0001,
        $"The {surface} card brush opacity was {brush.Opacity:0.###}, expected 1.");

    switch (brush)
    {
      case SolidColorBrush solid:
        Require(solid.Color.A == byte.MaxValue,
                $"The {surface} card alpha was {solid.Color.A}, expected 255.");
        break;
      case GradientBrush gradient:
        Require(gradient.GradientStops.Count > 0,
                $"The {surface} card gradient did not contain any stops.");
        foreach (var stop in gradient.GradientStops)
        {
          Require(stop.Color.A == byte.MaxValue,
                  $"The {surface} card gradient contained alpha {stop.Color.A}, expected 255.");
        }
        break;
      default:
        throw new InvalidOperationException(
            $"The {surface} card used unsupported brush {brush.GetType().Name}.");
    }

    return RepresentativeColor(brush);
  }

  /// <summary>
  /// A solid brush yields its color. A gradient yields the rounded average of its stops, each
  /// flattened over white first, ignoring stop offsets and brush opacity. Example: black and white
  /// stops average to 127.5 per channel, which Math.Round's default half-to-even rounding makes
  /// 128.
  /// </summary>
  private static Color RepresentativeColor(Brush? brush)
  {
    switch (brush)
    {
      case SolidColorBrush solid:
        return Flatten(solid.Color);
      // A gradient with no stops falls through to the exception instead of dividing by a zero
      // count.
      case GradientBrush gradient when gradient.GradientStops.Count > 0:
        double red = 0, green = 0, blue = 0;
        foreach (var stop in gradient.GradientStops)
        {
          var color = Flatten(stop.Color);
          red += color.R;
          green += color.G;
          blue += color.B;
        }

        var count = gradient.GradientStops.Count;
        return Color.FromRgb(
            (byte)Math.Round(red / count),
            (byte)Math.Round(green / count),
            (byte)Math.Round(blue / count));
      default:
        throw new InvalidOperationException("Expected a solid or gradient brush, received " + (brush?.GetType().Name ?? "null") + ".");
    }
  }

  private static Color Flatten(Color color)
  {
    if (color.A == byte.MaxValue)
      return color;

    // Translucent colors are compared after flattening them over white.
    var alpha = color.A / 255.0;
    // Example: a black channel at alpha 128 becomes 0 × 128/255 + 255 × 127/255 = 127.
    return Color.FromRgb(
        (byte)Math.Round(color.R * alpha + 255 * (1 - alpha)),
        (byte)Math.Round(color.G * alpha + 255 * (1 - alpha)),
        (byte)Math.Round(color.B * alpha + 255 * (1 - alpha)));
  }

  /// <summary>
  /// Computes sRGB relative luminance: each channel is converted to linear light, then weighted so
  /// that green counts most. Results range from 0 for black to 1 for white; a mid-gray of 128 on
  /// every channel gives about 0.216.
  /// </summary>
  private static double RelativeLuminance(Color color)
  {
    static double Linearize(byte channel)
    {
      var value = channel / 255.0;
      return value <= 0.04045
          ? value / 12.92
          : Math.Pow((value + 0.055) / 1.055, 2.4);
    }

    return 0.2126 * Linearize(color.R)
           + 0.7152 * Linearize(color.G)
           + 0.0722 * Linearize(color.B);
  }

  /// <summary>
  /// Adding 0.05 to both luminances keeps the ratio finite for black, and the order of the
  /// arguments does not matter. Example: white on black gives 1.05 / 0.05 = 21, and identical
  /// colors give 1.
  /// </summary>
  private static double ContrastRatio(Color first, Color second)
  {
    var a = RelativeLuminance(first);
    var b = RelativeLuminance(second);
    return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
  }

  /// <summary>
  /// Runs a nested dispatcher loop until a one-shot timer fires after the given duration, so queued
  /// layout, render and close work is processed while the caller waits. The timer has Background
  /// priority, so work already queued at higher priority runs before the frame ends.
  /// </summary>
  private static void PumpDispatcher(TimeSpan duration)
  {
    var frame = new DispatcherFrame();
    var timer = new DispatcherTimer(DispatcherPriority.Background)
    {
      Interval = duration,
    };
    timer.Tick += (_, _) =>
    {
      timer.Stop();
      frame.Continue = false;
    };
    timer.Start();
    Dispatcher.PushFrame(frame);
  }

  /// <summary>
  /// Uses indented output and default property naming, so record properties appear under their C#
  /// names.
  /// </summary>
  private static void WriteJson(string path, object value)
  {
    File.WriteAllText(path, JsonSerializer.Serialize(value, new JsonSerializerOptions
    {
      WriteIndented = true,
    }));
  }

  /// <summary>
  /// Recreates the directory in case the earlier creation was what failed, then writes an object
  /// with passed set to false and the exception text.
  /// </summary>
  private static void TryWriteFailure(string outputDirectory, Exception exception)
  {
    try
    {
      Directory.CreateDirectory(outputDirectory);
      WriteJson(
          Path.Combine(outputDirectory, "entry-theme-visual-smoke-report.json"),
          new { passed = false, error = exception.ToString() });
    }
    catch
    {
      // Preserve the primary smoke failure.
    }
  }

  /// <summary>
  /// Every check funnels through here, so the first false condition aborts the run with its message
  /// as an InvalidOperationException.
  /// </summary>
  private static void Require(bool condition, string message)
  {
    if (!condition)
      throw new InvalidOperationException(message);
  }
}

using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using InRef.Models.Auth;
using InRef.Models.Licensing;
using InRef.Services.Auth;
using WpfKey = System.Windows.Input.Key;
using WpfRect = System.Windows.Rect;

namespace InRef.Windows
{
	public partial class AboutWindow : Window
	{
		public AboutWindow()
		{
			InitializeComponent();
			PopulateProductInformation();
			// The static event would keep this window reachable after closing, so OnClosed
			// detaches it.
			AuthSessionCoordinator.SessionStateChanged += OnSessionStateChanged;
			Closed += OnClosed;
		}

		private void PopulateProductInformation()
		{
			var executingAssembly = Assembly.GetExecutingAssembly();
			VersionText.Text = "Alpha 0.01 — Closed Alpha";
			VersionText.ToolTip = "Build " + ReadAssemblyVersion(executingAssembly);
			CopyrightText.Text = $"© {DateTime.Now.Year} Prisavan Studios. All rights reserved.";
			BuildText.Text = "Build " + ReadAssemblyVersion(executingAssembly);

			// Reset the optional fields first so a rebuild after sign-out hides details left over
			// from the previous session.
			LicencePanel.Visibility = Visibility.Collapsed;
			AccountText.Visibility = Visibility.Collapsed;
			LicenceText.Text = string.Empty;
			AccountText.Text = string.Empty;

			try
			{
				var session = AuthSessionCoordinator.CurrentSession;
				// A null session and an unauthenticated one both leave the reset, hidden state.
				if (session?.IsAuthenticated != true)
					return;

				var account = AuthSessionCoordinator.CurrentAccount;
				var entitlements = AuthSessionCoordinator.CurrentEntitlements;

				// The entitlement edition wins, then the account product's edition, then its
				// display name.
				var edition = FirstNonEmpty(
					entitlements?.EditionName,
					account?.Product?.EditionName,
					account?.Product?.DisplayName);
				if (!string.IsNullOrWhiteSpace(edition))
				{
					LicenceText.Text = edition;
					LicencePanel.Visibility = Visibility.Visible;
				}

				var email = FirstNonEmpty(session.Email, account?.PrimaryEmail);
				var displayName = FirstNonEmpty(session.DisplayName, account?.DisplayName, email);
				if (!string.IsNullOrWhiteSpace(displayName))
				{
					var accountLabel = string.Equals(displayName, email, StringComparison.OrdinalIgnoreCase)
						? displayName
						: string.IsNullOrWhiteSpace(email)
							? displayName
							: displayName + " · " + email;

					// The seat suffix shows only for a positive limit, and used seats are clamped:
					// used -1 with limit 5 gives "seats 0/5".
					if (entitlements != null && entitlements.SeatLimit > 0)
						accountLabel += $" · seats {Math.Max(0, entitlements.UsedSeats)}/{entitlements.SeatLimit}";

					AccountText.Text = accountLabel;
					AccountText.Visibility = Visibility.Visible;
				}

				var productId = FirstNonEmpty(entitlements?.ProductId, account?.Product?.ProductId);
				// The product ID takes over the build line, which keeps its version text
				// otherwise.
				if (!string.IsNullOrWhiteSpace(productId))
					BuildText.Text = "Product ID: " + productId;
			}
			catch
			{
				// Any failure hides the account details, though BuildText may already show a
				// product ID.
				LicencePanel.Visibility = Visibility.Collapsed;
				AccountText.Visibility = Visibility.Collapsed;
				LicenceText.Text = string.Empty;
				AccountText.Text = string.Empty;
			}
		}

		private static string ReadAssemblyVersion(Assembly assembly)
		{
			var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
			if (!string.IsNullOrWhiteSpace(informationalVersion))
			{
				var normalized = informationalVersion.Trim();
				// Build metadata after '+' is dropped: "1.2.3+abc" becomes "1.2.3". A '+' at index
				// 0 keeps the whole string.
				var separator = normalized.IndexOf('+');
				return separator > 0 ? normalized.Substring(0, separator) : normalized;
			}

			// Without an informational version, fall back to the assembly version, then to fixed
			// text.
			return assembly.GetName().Version?.ToString() ?? "Version unavailable";
		}

		/// <summary>
		/// Returns the first value that is not null or whitespace, trimmed, or an empty string if
		/// none is.
		/// </summary>
		private static string FirstNonEmpty(params string[] values)
		{
			foreach (var value in values)
			{
				if (!string.IsNullOrWhiteSpace(value))
					return value.Trim();
			}

			return string.Empty;
		}

		private void OnSessionStateChanged(object? sender, EventArgs e)
		{
			// The event may be raised off the UI thread, so the rebuild is marshalled to the
			// dispatcher when needed.
			if (Dispatcher.CheckAccess())
				PopulateProductInformation();
			else
				Dispatcher.BeginInvoke(PopulateProductInformation);
		}

		private void OnClosed(object? sender, EventArgs e)
		{
			AuthSessionCoordinator.SessionStateChanged -= OnSessionStateChanged;
			Closed -= OnClosed;
		}

		private void OnPreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != WpfKey.Escape)
				return;

			Close();
			e.Handled = true;
		}

		private void OnCloseClicked(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void OnCardContentSizeChanged(object sender, SizeChangedEventArgs e)
		{
			// The 16-unit corner radius is reapplied at each new size so the clip always matches
			// the content bounds.
			CardContent.Clip = new RectangleGeometry(
				new WpfRect(0, 0, e.NewSize.Width, e.NewSize.Height),
				16,
				16);
		}
	}
}

/*
 * Runs a WPF setup dialog where the user chooses to host or to join a collaboration session, with
 * one panel shown at a time. ShowPage is the single place that records the current page, toggles
 * panel visibility and moves keyboard focus, and the click handlers and Enter key all go through
 * it. Loading the window and opening the join options both ask the view model to refresh the local
 * dedicated server. Those refreshes share one cancellation source, which is cancelled and disposed
 * when the window closes. When the view model reports that collaboration is no longer active, the
 * dialog returns to the landing page.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using InRef.ViewModels;

namespace InRef.Systems.Shell.Presentation;

public partial class CollaborationSessionWindow : Window
{
  private readonly MainViewModel _viewModel;
  /// <summary>
  /// Shared by both refresh calls, so a single Cancel on close signals every pending refresh.
  /// </summary>
  private readonly CancellationTokenSource _localServerCheckCancellation = new();
  /// <summary>
  /// Starts as Landing, the enum's zero value, before ShowPage is first called.
  /// </summary>
  private SetupPage _page;

  public CollaborationSessionWindow(MainViewModel viewModel)
  {
    InitializeComponent();
    _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    DataContext = _viewModel;
    _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    Closed += OnClosed;
    Loaded += OnLoaded;
  }

  private void OnCloseClicked(object sender, RoutedEventArgs e)
  {
    Close();
  }

  private void OnHostClicked(object sender, RoutedEventArgs e)
  {
    ShowPage(SetupPage.HostOptions);
  }

  private async void OnJoinClicked(object sender, RoutedEventArgs e)
  {
    ShowPage(SetupPage.JoinOptions);
    await _viewModel.RefreshLocalDedicatedServerAsync(_localServerCheckCancellation.Token);
  }

  private void OnJoinLocalClicked(object sender, RoutedEventArgs e)
  {
    ShowPage(SetupPage.JoinLocal);
  }

  private void OnJoinCloudClicked(object sender, RoutedEventArgs e)
  {
    ShowPage(SetupPage.JoinCloud);
  }

  private void OnBackClicked(object sender, RoutedEventArgs e)
  {
    // Both join forms share one panel, so going back from either returns to JoinOptions, while
    // every other page goes to Landing.
    ShowPage(_page is SetupPage.JoinLocal or SetupPage.JoinCloud
      ? SetupPage.JoinOptions
      : SetupPage.Landing);
  }

  private void OnPreviewKeyDown(object sender, KeyEventArgs e)
  {
    // Enter is left unhandled while a session is active, so it acts as back or close only during
    // setup.
    if (e.Key != Key.Enter || _viewModel.IsCollaborationActive)
    {
      return;
    }

    if (_page == SetupPage.Landing)
    {
      Close();
    }
    else
    {
      ShowPage(_page is SetupPage.JoinLocal or SetupPage.JoinCloud
        ? SetupPage.JoinOptions
        : SetupPage.Landing);
    }
    e.Handled = true;
  }

  private async void OnLoaded(object sender, RoutedEventArgs e)
  {
    HostChoiceButton.Focus();
    await _viewModel.RefreshLocalDedicatedServerAsync(_localServerCheckCancellation.Token);
  }

  private void ShowPage(SetupPage page)
  {
    _page = page;
    LandingPanel.Visibility = page == SetupPage.Landing ? Visibility.Visible : Visibility.Collapsed;
    HostOptionsPanel.Visibility = page == SetupPage.HostOptions ? Visibility.Visible : Visibility.Collapsed;
    JoinOptionsPanel.Visibility = page == SetupPage.JoinOptions ? Visibility.Visible : Visibility.Collapsed;
    // JoinLocal and JoinCloud use the same form, and only the heading text set below tells them
    // apart.
    JoinFormPanel.Visibility = page is SetupPage.JoinLocal or SetupPage.JoinCloud ? Visibility.Visible : Visibility.Collapsed;

    switch (page)
    {
      case SetupPage.Landing:
        HostChoiceButton.Focus();
        break;
      case SetupPage.HostOptions:
        HostLocalButton.Focus();
        break;
      case SetupPage.JoinOptions:
        JoinLocalButton.Focus();
        break;
      case SetupPage.JoinLocal:
        JoinModeHeading.Text = "Join local";
        InviteTextBox.Focus();
        break;
      case SetupPage.JoinCloud:
        JoinModeHeading.Text = "Join cloud";
        InviteTextBox.Focus();
        break;
    }
  }

  private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
  {
    // Only the change to inactive resets the page, and becoming active leaves the current page
    // shown.
    if (e.PropertyName == nameof(MainViewModel.IsCollaborationActive) && !_viewModel.IsCollaborationActive)
    {
      ShowPage(SetupPage.Landing);
    }
  }

  private void OnClosed(object sender, EventArgs e)
  {
    // Cancel comes before Dispose because a disposed source can no longer be cancelled.
    _localServerCheckCancellation.Cancel();
    _localServerCheckCancellation.Dispose();
    // Unsubscribing stops the view model's event from keeping a reference to this closed window.
    _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
    Loaded -= OnLoaded;
    Closed -= OnClosed;
  }

  private enum SetupPage
  {
    Landing,
    HostOptions,
    JoinOptions,
    JoinLocal,
    JoinCloud
  }
}

/*
 * Handles the main window's custom chrome, first sizing, and keyboard and mouse routing. Once the
 * window handle exists, InitializeWindowSizingAndDpi hooks the message loop and centres the window
 * in its monitor's work area, and WM_GETMINMAXINFO keeps a maximized window inside that work area.
 * Title-bar handlers and menu clicks forward to EditorWindowChrome routed commands, settings
 * windows, recent-file menus and image exports. Preview key handling runs a fixed priority chain
 * of binding lookups. A short Space tap opens command search, tracked across key-down, key-up and
 * mouse-down through the shared _pendingCommandSearch* fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using InRef.Controls;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.Shell;
using InRef.UI;
using InRef.ViewModels;
using InRef.Windows;
using InRef.Overlays;
using DialogWindow = System.Windows.Window;
using InRef.Systems.Outliner.Application;
using InRef.Systems.Shell.Presentation;

namespace InRef
{
    public partial class MainWindow : Window
    {
        private void OnAddBoardBookmarkClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            // The controller reads the board's current view to build a bookmark; a null result
            // means no bookmark was added.
            OutlinerViewBookmarkController controller = new OutlinerViewBookmarkController(Board);
            BoardViewBookmarkViewModel? bookmark = controller.CreateViewBookmarkFromCurrentView();
            if (bookmark is not BoardViewBookmarkViewModel viewModel)
            {
                // The message is picked by count alone: at 64 or more bookmarks the user sees the
                // limit text, otherwise the view is reported as not ready.
                int limit = 64;
                _vm.StatusText = _vm.Board.ViewBookmarks.Count >= limit
                    ? $"A board can hold up to {limit} bookmarks."
                    : "The current board view is not ready to bookmark.";
                return;
            }

            // A bookmark is matched to a board item with the same Id so that its outliner row can
            // be found. If either lookup fails, the bookmark stays but no rename starts.
            ImageItemViewModel? marker = _vm.Board.Items.FirstOrDefault(item => item.Id == viewModel.Id);
            OutlinerRowViewModel? row = marker is null
                ? null
                : _vm.Board.OutlinerRows.FirstOrDefault(candidate => candidate.Item.Id == marker.Id);
            if (row is not null)
            {
                // Selecting the row before BeginOutlinerRename puts the rename box on the row the
                // user can see as selected.
                _vm.Board.SelectedOutlinerRow = row;
                _vm.Board.BeginOutlinerRename(row);
            }
        }

        /// <summary>
        /// Finds the next parent by trying, in order, the visual parent, the templated parent, a
        /// content element's Parent, and finally the logical parent. Each stage swallows exceptions
        /// and falls through to the next. Null means no parent was found, which ends the upward
        /// walks that use this helper.
        /// </summary>
        private static DependencyObject? GetVisualOrLogicalParent(DependencyObject d)
        {
            try
            {
                // The type test is needed because VisualTreeHelper.GetParent only accepts Visual
                // or Visual3D. Content elements such as text runs go on to the later stages
                // instead.
                if (d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D)
                {
                    DependencyObject? vp = System.Windows.Media.VisualTreeHelper.GetParent(d);
                    if (vp is not null) return vp;
                }
            }
            catch
            {
            }

            try
            {
                if (d is FrameworkElement fe)
                {
                    DependencyObject? tp = fe.TemplatedParent;
                    if (tp is not null) return tp;
                }

                if (d is FrameworkContentElement fce)
                {
                    DependencyObject? tp2 = fce.TemplatedParent;
                    if (tp2 is not null) return tp2;
                }

                if (d is FrameworkContentElement fce2)
                {
                    return fce2.Parent;
                }
            }
            catch
            {
            }

            try
            {
                // This is the last resort for elements outside both trees, such as logical-only
                // content. A failure here returns null rather than throwing.
                return LogicalTreeHelper.GetParent(d);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reports whether a click landed on an outliner row's name label or rename box, matching
        /// by element name on the element itself or on its templated parent. The walk stops at the
        /// first ListBoxItem, so a name-matching element above the row never counts.
        /// </summary>
        private static bool IsOutlinerNameHit(object originalSource)
        {
            if (originalSource is not DependencyObject source)
            {
                return false;
            }

            // GetVisualOrLogicalParent lets the walk cross from inline text content into the
            // visual tree, where VisualTreeHelper alone would stop.
            for (DependencyObject? current = source; current is not null; current = GetVisualOrLogicalParent(current))
            {
                if (current is FrameworkElement element)
                {
                    if (string.Equals(element.Name, "OutlinerNameText", StringComparison.Ordinal) ||
                        string.Equals(element.Name, "OutlinerRenameBox", StringComparison.Ordinal))
                    {
                        return true;
                    }

                    // Parts generated inside a control template carry the template owner's name
                    // through TemplatedParent, so a click on an inner part of the named box still
                    // counts.
                    if (element.TemplatedParent is FrameworkElement templatedParent &&
                        (string.Equals(templatedParent.Name, "OutlinerNameText", StringComparison.Ordinal) ||
                         string.Equals(templatedParent.Name, "OutlinerRenameBox", StringComparison.Ordinal)))
                    {
                        return true;
                    }
                }

                if (current is ListBoxItem)
                {
                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves the outliner row in three steps: the enclosing ListBoxItem's DataContext, then
        /// the nearest FrameworkElement's DataContext, then the list's current selection. It
        /// returns null only when all three fail.
        /// </summary>
        private OutlinerRowViewModel? ResolveOutlinerRowFromSource(object originalSource)
        {
            if (originalSource is DependencyObject source)
            {
                var item = (FindAncestor<ListBoxItem>(source) as FrameworkElement)?.DataContext as OutlinerRowViewModel;
                if (item is not null)
                {
                    return item;
                }

                var element = FindAncestor<FrameworkElement>(source);
                if (element?.DataContext is OutlinerRowViewModel rowFromDataContext)
                {
                    return rowFromDataContext;
                }
            }

            // Used when the source is not a DependencyObject or carries no row context, such as a
            // click in empty list space.
            return (OutlinerList as System.Windows.Controls.Primitives.Selector)?.SelectedItem as OutlinerRowViewModel;
        }

        private void InitializeWindowSizingAndDpi()
        {
            // FromVisual returns null until the window has a presentation source. In that case no
            // hook is added and the initial fit below falls back to the primary work area.
            _hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            _hwndSource?.AddHook(WndProc);
            FitInitialWindowToWorkArea();
        }

        /// <summary>
        /// Sizes and centres the window once, in DIPs. Example: a 2560x1400 work area with unset
        /// Width and Height starts at 1500x920. Both large-screen thresholds apply, giving
        /// min(2304,1900)=1900 by min(1260,1100)=1100, and the window is centred at Left 330, Top
        /// 150.
        /// </summary>
        private void FitInitialWindowToWorkArea()
        {
            // The flag is set only after a successful fit. Calls made while fullscreen, maximized
            // or minimized return early without setting it, so a later call can still fit.
            if (_didInitialWindowFit)
            {
                return;
            }

            if (EditorWindowChrome.IsFullscreen(this))
            {
                return;
            }

            if (WindowState != WindowState.Normal)
            {
                return;
            }

            Rect workArea = GetCurrentMonitorWorkAreaInDips();
            const double margin = 16.0;
            // Caps the size at the work area minus a 16 DIP margin per side, but never below
            // 640x480. On a 1280x720 work area the caps are 1248x688.
            double maxWindowWidth = Math.Max(640.0, workArea.Width - (margin * 2.0));
            double maxWindowHeight = Math.Max(480.0, workArea.Height - (margin * 2.0));

            // A NaN or non-positive Width or Height means no size was set, so the 1500x920
            // defaults stand in.
            double currentWidth = double.IsNaN(Width) || Width <= 0 ? 1500.0 : Width;
            double currentHeight = double.IsNaN(Height) || Height <= 0 ? 920.0 : Height;

            if (workArea.Width >= 2000)
            {
                // Only on large work areas does the window grow to 90% of the area, limited to
                // 1900 wide or 1100 tall. An explicit size that is already larger is kept by
                // Math.Max.
                currentWidth = Math.Max(currentWidth, Math.Min(workArea.Width * 0.9, 1900.0));
            }

            if (workArea.Height >= 1200)
            {
                currentHeight = Math.Max(currentHeight, Math.Min(workArea.Height * 0.9, 1100.0));
            }

            currentWidth = Math.Min(currentWidth, maxWindowWidth);
            currentHeight = Math.Min(currentHeight, maxWindowHeight);

            Width = currentWidth;
            Height = currentHeight;
            // Centring uses the clamped size, so the window sits fully inside the work area
            // whenever the cap fits it.
            Left = workArea.Left + ((workArea.Width - currentWidth) * 0.5);
            Top = workArea.Top + ((workArea.Height - currentHeight) * 0.5);

            _didInitialWindowFit = true;
        }

        /// <summary>
        /// Returns the work area of the monitor nearest the window, converted from device pixels to
        /// DIPs. Example: at 150% scale a 2560x1400 pixel work area becomes about 1706.7x933.3. Any
        /// missing handle, monitor or info falls back to SystemParameters.WorkArea.
        /// </summary>
        private Rect GetCurrentMonitorWorkAreaInDips()
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                return SystemParameters.WorkArea;
            }

            IntPtr monitor = MonitorFromWindow(handle, MONITOR_DEFAULTTONEAREST);
            if (monitor == IntPtr.Zero)
            {
                return SystemParameters.WorkArea;
            }

            MONITORINFO info = new MONITORINFO
            {
                cbSize = Marshal.SizeOf(typeof(MONITORINFO))
            };
            if (!GetMonitorInfo(monitor, ref info))
            {
                return SystemParameters.WorkArea;
            }

            // The window's own DPI divides every edge. The result is in this window's DIP space,
            // matching the Width, Left and Top it is assigned to.
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            double scaleX = dpi.DpiScaleX;
            double scaleY = dpi.DpiScaleY;

            return new Rect(
                info.rcWork.left / scaleX,
                info.rcWork.top / scaleY,
                (info.rcWork.right - info.rcWork.left) / scaleX,
                (info.rcWork.bottom - info.rcWork.top) / scaleY);
        }

        /// <summary>
        /// Every message is offered to the overlay hotkey handler first. Only WM_GETMINMAXINFO is
        /// marked handled, and the return value is always zero.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            HandleReferenceOverlayHotKey(msg, wParam);

            if (msg == WM_GETMINMAXINFO)
            {
                WmGetMinMaxInfo(hwnd, lParam);
                handled = true;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Rewrites the maximize limits so a maximized window covers the monitor's work area
        /// instead of the whole monitor. Example: on a 1920x1080 monitor with a 40 pixel taskbar at
        /// the bottom, the work area is 0,0 to 1920,1040. That gives ptMaxPosition 0,0 and
        /// ptMaxSize 1920x1040.
        /// </summary>
        private void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
        {
            MINMAXINFO mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);

            IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (monitor != IntPtr.Zero)
            {
                MONITORINFO mi = new MONITORINFO
                {
                    cbSize = Marshal.SizeOf(typeof(MONITORINFO))
                };

                if (GetMonitorInfo(monitor, ref mi))
                {
                    RECT rcWork = mi.rcWork;
                    RECT rcMonitor = mi.rcMonitor;

                    // ptMaxPosition is relative to the monitor's own origin, so the offset from
                    // the monitor's left and top edges is stored. Absolute coordinates would
                    // misplace the window on secondary monitors.
                    mmi.ptMaxPosition.x = Math.Abs(rcWork.left - rcMonitor.left);
                    mmi.ptMaxPosition.y = Math.Abs(rcWork.top - rcMonitor.top);
                    mmi.ptMaxSize.x = Math.Abs(rcWork.right - rcWork.left);
                    mmi.ptMaxSize.y = Math.Abs(rcWork.bottom - rcWork.top);
                    // Setting the maximum track size to the work area also stops drag-resizing
                    // beyond it.
                    mmi.ptMaxTrackSize.x = mmi.ptMaxSize.x;
                    mmi.ptMaxTrackSize.y = mmi.ptMaxSize.y;
                }
            }

            // The edited structure must be copied back into the message buffer, because the system
            // reads lParam after the hook returns.
            Marshal.StructureToPtr(mmi, lParam, true);
        }

        private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks on caption buttons inside the title bar are ignored here so that the buttons
            // get their own click.
            if (IsInVisualTree<System.Windows.Controls.Primitives.ButtonBase>(e.OriginalSource as DependencyObject))
            {
                return;
            }

            // The double-click check comes before the fullscreen check, so double-clicking still
            // toggles maximize or restore while fullscreen.
            if (e.ClickCount == 2)
            {
                OnWindowMaxRestore(sender, e);
                return;
            }

            if (EditorWindowChrome.IsFullscreen(this))
            {
                return;
            }

            try
            {
                // DragMove throws when the left button is no longer pressed, for example after a
                // fast click. The exception is swallowed so that such a click does nothing.
                DragMove();
            }
            catch
            {
            }
        }

        private void OnWindowMinimize(object sender, System.Windows.RoutedEventArgs e)
        {
            // The window is passed as the command target, so the command bindings it or its
            // ancestors hold decide what happens.
            System.Windows.Input.RoutedCommand minimizeCommand = EditorWindowChrome.MinimizeCommand;
            minimizeCommand.Execute(null, this);
        }

        private void OnWindowFullscreen(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Input.RoutedCommand fullscreenCommand = EditorWindowChrome.FullscreenCommand;
            fullscreenCommand.Execute(null, this);
        }

        private void OnWindowMaxRestore(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Input.RoutedCommand maxRestoreCommand = EditorWindowChrome.MaxRestoreCommand;
            maxRestoreCommand.Execute(null, this);
        }

        private void OnWindowClose(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Input.RoutedCommand closeCommand = EditorWindowChrome.CloseCommand;
            closeCommand.Execute(null, this);
        }

        private void OnSettings(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenSettings();
        }

        private void OpenBoardSettings()
        {
            OpenSettings(selectBoard: true);
        }

        private void OpenBridgeSettings()
        {
            OpenSettings(selectBridges: true);
        }

        /// <summary>
        /// The flags choose which settings page opens first. Passing neither opens the default
        /// page.
        /// </summary>
        private void OpenSettings(bool selectBoard = false, bool selectBridges = false)
        {
            PreferencesWindow.ShowForOwner(this, _vm, selectBoard, selectBridges);
        }


        internal void OpenLocalAssetLibrary(LocalAssetLibraryContentKind? initialKind = null) => _vaultDockCoordinator.Open(initialKind);

        /// <summary>
        /// Builds a context menu of recent files at the pointer. Null entries and entries with a
        /// blank path are skipped. Any exception leaves no menu open and reports nothing.
        /// </summary>
        private void OpenRecentFilesMenu()
        {
            try
            {
                // Copying to a list lets the loop index stay stable even if the source collection
                // changes while the menu is built.
                List<RecentFileEntry>? recent = _vm.RecentFiles?.ToList();
                if (recent is null || recent.Count == 0)
                {
                    return;
                }

                EditorContextMenuBuilder builder = new EditorContextMenuBuilder("recent-files");
                for (int i = 0; i < recent.Count; i++)
                {
                    RecentFileEntry? entry = recent[i];
                    if (entry is null)
                    {
                        continue;
                    }

                    string path = entry.FullPath;
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        continue;
                    }

                    // Each item id uses the source index, so ids stay unique even when skipped
                    // entries leave gaps. The full path is shown in the gesture column, and
                    // CanExecute fixes the enabled state when the menu is built.
                    builder.AddAction(
                        $"recent-files.{i}",
                        string.IsNullOrWhiteSpace(entry.DisplayName) ? entry.FileName : entry.DisplayName,
                        () => _vm.OpenRecentFileCommand.Execute(path),
                        _vm.OpenRecentFileCommand.CanExecute(path),
                        Icons.ToolbarRecent,
                        gesture: path);
                }

                EditorContextMenuDefinition definition = builder.Build();
                // An empty definition, for example when every entry was skipped, opens nothing and
                // leaves any current menu as it was.
                if (definition.Items.Count == 0)
                {
                    return;
                }

                // Only one context menu is open at a time; _openContextMenu tracks it.
                CloseOpenContextMenu();
                ContextMenu menu = EditorContextMenuPresenter.Create(definition, this);
                _openContextMenu = menu;
                menu.Closed += (_, _) =>
                {
                    // The reference check stops an older menu that closes late from clearing the
                    // field after a newer menu has taken it.
                    if (ReferenceEquals(_openContextMenu, menu))
                    {
                        _openContextMenu = null;
                    }
                };
                menu.IsOpen = true;
            }
            catch
            {
            }
        }

        private void OnRecentFilesMouseEnter(object sender, MouseEventArgs e)
        {
            // Hovering opens the menu as well as clicking, so a second trigger replaces the menu
            // through CloseOpenContextMenu.
            OpenRecentFilesMenu();
        }

        private void OnRecentFilesClick(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenRecentFilesMenu();
        }

        private void OnAbout(object sender, System.Windows.RoutedEventArgs e)
        {
            new InRef.Windows.AboutWindow { Owner = this }.ShowDialog();
        }

        private void ToggleFullscreen() => EditorWindowChrome.ToggleFullscreen(this);

        /// <summary>
        /// Walks visual parents only, and returns true when the start element or any ancestor is of
        /// type T.
        /// </summary>
        private static bool IsInVisualTree<T>(DependencyObject? d) where T : DependencyObject
        {
            while (d is not null)
            {
                if (d is T) return true;
                d = VisualTreeHelper.GetParent(d);
            }

            return false;
        }

        private void OnFrameSelection(object sender, System.Windows.RoutedEventArgs e) => Board.FrameSelection();
        private void OnFrameAll(object sender, System.Windows.RoutedEventArgs e) => Board.FrameAll();

        /// <summary>
        /// True frames the current selection; false frames all board content.
        /// </summary>
        private void OnFrameRequested(bool frameSelection)
        {
            if (frameSelection)
            {
                Board.FrameSelection();
            }
            else
            {
                Board.FrameAll();
            }
        }

        private void OnZoom11(object sender, System.Windows.RoutedEventArgs e) => Board.Zoom1To1();

        private void OnToggleConsole(object sender, System.Windows.RoutedEventArgs e)
        {
            _vm.ToggleConsolePanel();
            // Focus moves to the console's command input only when the toggle left the panel open.
            if (_vm.IsConsoleOpen)
            {
                ConsolePanel.FocusCommand();
            }
        }



        private void OnCacheSettings(object sender, System.Windows.RoutedEventArgs e)
        {
            new CacheSettingsWindow(_vm) { Owner = this }.ShowDialog();
        }

        private void OnSaveWindowScreenshot(object sender, System.Windows.RoutedEventArgs e)
        {
            SaveFileDialog dlg = new()
            {
                Filter = "PNG (*.png)|*.png",
                DefaultExt = ".png",
                AddExtension = true,
                FileName = "InRef_Window.png"
            };
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }

            // UpdateLayout flushes pending layout so the bitmap matches what is on screen.
            UpdateLayout();

            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // The bitmap size is the window's DIP size times the DPI scale, rounded up and at
            // least one pixel. Example: 1500x920 DIPs at 125% gives 1875x1150 pixels.
            int width = Math.Max(1, (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX));
            int height = Math.Max(1, (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY));

            // Passing the real pixels-per-inch values keeps the rendered scale at 1:1 with the
            // screen.
            RenderTargetBitmap bitmap = new(width, height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bitmap.Render(this);

            PngBitmapEncoder encoder = new();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using FileStream stream = new(dlg.FileName, FileMode.Create, FileAccess.Write, FileShare.None);
            encoder.Save(stream);

            _vm.StatusText = "Saved window screenshot: " + System.IO.Path.GetFileName(dlg.FileName);
        }

        private void OnExportViewport(object sender, System.Windows.RoutedEventArgs e)
        {
            SaveFileDialog dialog = new()
            {
                Filter = "PNG (*.png)|*.png|JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg|WebP (*.webp)|*.webp|BMP (*.bmp)|*.bmp|TIFF (*.tif;*.tiff)|*.tif;*.tiff|GIF (*.gif)|*.gif",
                DefaultExt = ".png",
                AddExtension = true,
                FileName = "InRef_Viewport.png"
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // The board receives the chosen path as it is, whatever format was picked in the
            // filter. Only the file name appears in the status bar.
            Board.ExportViewportPng(dialog.FileName);
            _vm.StatusText = "Exported viewport: " + System.IO.Path.GetFileName(dialog.FileName);
        }

        private void OnExportBoard(object sender, System.Windows.RoutedEventArgs e)
        {
            SaveFileDialog dialog = new()
            {
                Filter = "PNG (*.png)|*.png|JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg|WebP (*.webp)|*.webp|BMP (*.bmp)|*.bmp|TIFF (*.tif;*.tiff)|*.tif;*.tiff|GIF (*.gif)|*.gif",
                DefaultExt = ".png",
                AddExtension = true,
                FileName = "InRef_Board.png"
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            Board.ExportBoardPng(dialog.FileName);
            _vm.StatusText = "Exported board: " + System.IO.Path.GetFileName(dialog.FileName);
        }

        /// <summary>
        /// Keys are tried in a fixed priority order, and the first match marks the event handled.
        /// Global bindings win even over console focus. The console keeps every other key. Snip
        /// mode swallows all keys, with Escape cancelling it. Text inputs keep their keys. Then
        /// come the board Tab shortcuts, the Space tap, command search, and finally the main
        /// bindings.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (KeyBindingService.TryExecuteFromKeyDown(e, "main", _mainGlobalKeyHandlers))
            {
                e.Handled = true;
                return;
            }

            if (ConsolePanel.IsKeyboardFocusWithin)
            {
                return;
            }

            if (_vm.SnipToolEnabled)
            {
                if (e.Key == Key.Escape)
                {
                    Board?.TryCancelSnipModeWithSecondaryButton();
                }

                // Entering snip mode drops any half-finished Space tap, so releasing Space later
                // cannot open command search.
                _pendingCommandSearchTap = false;
                _pendingCommandSearchUsedMouse = false;
                e.Handled = true;
                return;
            }

            if (KeyBindingService.IsTextInputFocused(this))
            {
                return;
            }

            // Snap toggling is skipped in raster edit mode, leaving that gesture to the editor.
            if (!_vm.IsRasterImageEditMode && TryExecuteBoardPreviewShortcut(e, "board.toggle_snap"))
            {
                e.Handled = true;
                return;
            }

            if (TryExecuteBoardPreviewShortcut(e, "board.cycle_view_bookmarks"))
            {
                e.Handled = true;
                return;
            }

            // A qualifying Space press is consumed at key-down. The decision to open search waits
            // for key-up.
            if (BeginCommandSearchTapIfSpace(e))
            {
                e.Handled = true;
                return;
            }

            if (TryExecuteMainPreviewShortcut(e, "app.command_search"))
            {
                e.Handled = true;
                return;
            }

            // Main bindings are skipped while raster editing so editor keys are not taken by
            // window-level actions.
            if (!_vm.IsRasterImageEditMode && KeyBindingService.TryExecuteFromKeyDown(e, "main", _mainKeyHandlers))
            {
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Completes a Space tap started in BeginCommandSearchTapIfSpace. Search opens only if
        /// Space is released within 260 ms and no mouse button was pressed while it was held.
        /// </summary>
        private void OnPreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (!_pendingCommandSearchTap)
            {
                return;
            }

            // Space can arrive as a System or IME-processed key, so the underlying key is resolved
            // before comparing.
            Key key = e.Key == Key.System
                ? e.SystemKey
                : e.Key == Key.ImeProcessed
                    ? e.ImeProcessedKey
                    : e.Key;

            if (key != Key.Space)
            {
                return;
            }

            double heldMs = (DateTime.UtcNow - _pendingCommandSearchDownUtc).TotalMilliseconds;
            bool usedMouse = _pendingCommandSearchUsedMouse;
            // Pending state is cleared before the checks, so a held or mouse-combined Space ends
            // the tap without opening anything.
            _pendingCommandSearchTap = false;
            _pendingCommandSearchUsedMouse = false;

            if (usedMouse)
            {
                return;
            }

            // Example: a press of 180 ms opens search, while one of 300 ms is treated as a hold
            // and ignored.
            if (heldMs > 260)
            {
                return;
            }

            OpenCommandSearch();
            e.Handled = true;
        }

        private void OnPreviewMouseDown_CommandSearch(object sender, MouseButtonEventArgs e)
        {
            // A mouse press during a held Space marks the tap as used for a mouse gesture, which
            // cancels search on release.
            if (_pendingCommandSearchTap && Keyboard.IsKeyDown(Key.Space))
            {
                _pendingCommandSearchUsedMouse = true;
            }
        }

        /// <summary>
        /// Starts tracking a Space tap, but only if Space is bound to command search as primary or
        /// secondary and no editable text control has focus. It returns true to consume the key.
        /// Any other key cancels a pending tap.
        /// </summary>
        private bool BeginCommandSearchTapIfSpace(KeyEventArgs e)
        {
            if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase)
            {
                return false;
            }

            if (Keyboard.FocusedElement is PasswordBox)
            {
                return false;
            }

            if (Keyboard.FocusedElement is RichTextBox)
            {
                return false;
            }

            if (Keyboard.FocusedElement is ComboBox combo && combo.IsEditable)
            {
                return false;
            }

            string gesture = KeyBindingService.GestureFromKeyEvent(e);
            string normalized = string.IsNullOrWhiteSpace(gesture) ? null : KeyBindingService.NormalizeGestureString(gesture);
            if (!string.Equals(normalized, "Space", StringComparison.OrdinalIgnoreCase))
            {
                if (_pendingCommandSearchTap)
                {
                    _pendingCommandSearchTap = false;
                    _pendingCommandSearchUsedMouse = false;
                }

                return false;
            }

            KeyBindingPair effective = KeyBindingService.GetEffectiveBinding("app.command_search");
            string primary = KeyBindingService.NormalizeGestureString(effective.Primary);
            string secondary = KeyBindingService.NormalizeGestureString(effective.Secondary);
            bool spaceIsPrimaryOrSecondary =
                string.Equals(primary, "Space", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(secondary, "Space", StringComparison.OrdinalIgnoreCase);
            if (!spaceIsPrimaryOrSecondary)
            {
                return false;
            }

            // Auto-repeat key-downs while Space is held do not restart the timer. Hold time is
            // measured from the first press.
            if (!_pendingCommandSearchTap)
            {
                _pendingCommandSearchTap = true;
                _pendingCommandSearchUsedMouse = false;
                _pendingCommandSearchDownUtc = DateTime.UtcNow;
            }

            return true;
        }

        /// <summary>
        /// Runs a main-window handler when the pressed gesture matches either binding of the
        /// action, ignoring case. It returns false if there is no gesture, no match, or no
        /// registered handler.
        /// </summary>
        private bool TryExecuteMainPreviewShortcut(KeyEventArgs e, string actionId)
        {
            string gesture = KeyBindingService.GestureFromKeyEvent(e);
            string normalized = string.IsNullOrWhiteSpace(gesture) ? null : KeyBindingService.NormalizeGestureString(gesture);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            KeyBindingPair effective = KeyBindingService.GetEffectiveBinding(actionId);
            bool matches = string.Equals(normalized, effective.Primary, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, effective.Secondary, StringComparison.OrdinalIgnoreCase);
            if (!matches || !_mainKeyHandlers.TryGetValue(actionId, out Action handler))
            {
                return false;
            }

            handler();
            return true;
        }

        /// <summary>
        /// Handles board shortcuts only while the board has keyboard focus and the gesture ends in
        /// Tab. Other gestures are left for later steps in the preview chain.
        /// </summary>
        private bool TryExecuteBoardPreviewShortcut(KeyEventArgs e, string actionId)
        {
            if (Board is null)
            {
                return false;
            }

            if (!Board.IsKeyboardFocusWithin)
            {
                return false;
            }

            string gesture = KeyBindingService.GestureFromKeyEvent(e);
            string normalized = string.IsNullOrWhiteSpace(gesture) ? null : KeyBindingService.NormalizeGestureString(gesture);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            if (!normalized.EndsWith("Tab", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            KeyBindingPair effective = KeyBindingService.GetEffectiveBinding(actionId);
            bool matches = string.Equals(normalized, effective.Primary, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, effective.Secondary, StringComparison.OrdinalIgnoreCase);
            if (!matches)
            {
                return false;
            }

            if (string.Equals(actionId, "board.cycle_view_bookmarks", StringComparison.OrdinalIgnoreCase))
            {
                OutlinerViewBookmarkController controller = new OutlinerViewBookmarkController(Board);
                if (!controller.CanCycleViewBookmarks)
                {
                    return false;
                }

                // Bookmarks are cycled in reverse. Auto-repeat key-downs are consumed without
                // cycling again, so holding the key steps only once.
                return e.IsRepeat || controller.TryCycleViewBookmark(reverse: true);
            }

            return Board.TryExecuteShortcutAction(actionId);
        }

        /// <summary>
        /// Main-window handlers take priority over board shortcut actions for the same id. False
        /// means neither knows the id.
        /// </summary>
        private bool TryExecuteActionId(string actionId)
        {
            if (_mainKeyHandlers.TryGetValue(actionId, out Action handler))
            {
                handler();
                return true;
            }

            if (Board is not null && Board.TryExecuteShortcutAction(actionId))
            {
                return true;
            }

            return false;
        }

        private void OpenCommandSearch()
        {
            // The command-search actions themselves are left out of the list. An entry is runnable
            // if the catalog marks it so or if a main or board handler exists for its id.
            InRef.Windows.CommandSearchWindow.CommandEntry[] entries = _vm.BuildEditorCommandCatalog()
                .Where(entry =>
                    !string.Equals(entry.ActionId, "workspace.commandSearch", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(entry.ActionId, "app.command_search", StringComparison.OrdinalIgnoreCase))
                .Select(entry => new InRef.Windows.CommandSearchWindow.CommandEntry(
                    entry.ActionId,
                    entry.Title,
                    entry.Group,
                    entry.Description,
                    entry.Shortcut,
                    entry.MenuPath,
                    entry.CanRun
                        || _mainKeyHandlers.ContainsKey(entry.ActionId)
                        || (Board is not null && Board.HasShortcutAction(entry.ActionId))))
                .ToArray();

            // Focus is captured before the search window opens so it can be restored when the
            // window closes.
            IInputElement originalFocus = Keyboard.FocusedElement;
            CommandSearchWindow window = new CommandSearchWindow
            {
                Owner = this,
                RestoreFocusTarget = originalFocus
            };

            window.Setup(entries, actionId =>
            {
                // Ids unknown to both handler sets fall through to the workspace command surface.
                // After any choice, all editor overlays are closed.
                if (!TryExecuteActionId(actionId))
                {
                    ExecuteWorkspaceCommandSurfaceAction(actionId);
                }

                EditorOverlayCoordinator.CloseAll(this);
            });

            window.PreparePointerPlacement();
            window.Show();
            window.Activate();
        }

        private void OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Any target prepared by an earlier right-click is cleared first so it cannot leak
            // into this one.
            ClearPreparedContextMenuTarget();

            if (e.OriginalSource is not DependencyObject source)
            {
                return;
            }

            // Text boxes keep their own context menus, so right-clicks inside them are not
            // prepared here.
            if (source is System.Windows.Controls.Primitives.TextBoxBase || FindAncestor<System.Windows.Controls.Primitives.TextBoxBase>(source) is not null)
            {
                return;
            }

            BoardCanvas? boardFromSource = FindAncestor<BoardCanvas>(source);
            // When a right-click on the board cancels an active tool, the click is consumed. The
            // prepared target is reset to the bare canvas with no key or owner, so no item menu
            // follows.
            if (boardFromSource?.TryCancelActiveToolWithSecondaryButton() == true)
            {
                _contextMenuKey = null;
                _contextMenuOwner = null;
                _preparedBoardContextTarget = BoardContextTargetKind.Canvas;
                e.Handled = true;
                return;
            }

            PrepareContextMenuTarget(source, e);
        }
    }
}

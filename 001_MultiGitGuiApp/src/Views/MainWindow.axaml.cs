/*
 * Manages the main window's visual state: reduced motion, the background wallpaper, dialog
 * animation and sizing, hiding to and restoring from the tray, splitter sizes and the native
 * window shape. Wallpaper bytes are decoded on a thread-pool task, and the result is posted back
 * to the UI thread, where a generation gate and the closed flag decide whether it is applied or
 * disposed. Native shape updates come either immediately or through a pair of one-shot dispatcher
 * timers, and a cached key skips reapplying an unchanged shape. Dialog sizing depends on the type
 * of the hosted dialog view model, and later resize and reset calls re-run the same constraint
 * pass.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels;
using MultiGitGui.App.ViewModels.Dialogs;
using MultiGitGui.App.ViewModels.Dialogs.Gerrit;
using MultiGitGui.Ui.Controls;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace MultiGitGui.App.Views
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Looks the key up for the current theme variant, and falls back to a transparent brush
		/// when the resource is missing or is not a brush.
		/// </summary>
		private IBrush ResolveBackdropBrush(string key)
		{
			return TryGetResource(key, ActualThemeVariant, out var value) && value is IBrush brush
				? brush
				: Brushes.Transparent;
		}

		/// <summary>
		/// Besides storing the flag, this publishes it as an application resource and a window
		/// class so styles can react, then refreshes the spinners, toggles and toast shells that
		/// already exist in the visual tree.
		/// </summary>
		public void SetReduceMotion(bool reduceMotion)
		{
			_reduceMotion = reduceMotion;
			if (Application.Current is { } application)
			{
				application.Resources["MggReduceMotion"] = reduceMotion;
			}
			Classes.Set("reduceMotion", reduceMotion);
			foreach (var spinner in this.GetVisualDescendants().OfType<LoadingSpinner>())
			{
				spinner.RefreshMotion();
			}
			foreach (var toggle in this.GetVisualDescendants().OfType<CollapsibleToggleButton>())
			{
				toggle.RefreshMotion();
			}

			foreach (var border in ToastItems.GetVisualDescendants()
				.OfType<ContinuousCornerBorder>()
				.Where(border => border.Classes.Contains("toastShell")))
			{
				border.Classes.Set("toastPulse", !reduceMotion);
			}

			// Transitions are detached before the dialog values are snapped to their resting
			// state, so the change is instant rather than animated.
			if (reduceMotion)
			{
				DetachDialogTransitions();
				DialogBackdrop.Opacity = 1;
				DialogChrome.Opacity = 1;
				_dialogScale.ScaleX = _dialogScale.ScaleY = 1;
			}
		}

		/// <summary>
		/// Each call starts a new gate generation and cancels the previous decode, so only the most
		/// recent request can reach the window.
		/// </summary>
		public void ApplyWallpaper(string path)
		{
			var generation = _wallpaperGate.Begin();
			_wallpaperDecodeCts?.Cancel();
			_wallpaperDecodeCts?.Dispose();
			_wallpaperDecodeCts = new CancellationTokenSource();
			var cancellationToken = _wallpaperDecodeCts.Token;
			Task.Run(
				() => DecodeWallpaperBitmap(path, generation, cancellationToken),
				cancellationToken);
		}

		/// <summary>
		/// Decodes the same bytes twice, once into a Bitmap for the image and once into a backdrop
		/// source. Each decode gets its own read-only stream because a decoder consumes the stream
		/// position.
		/// </summary>
		private void DecodeWallpaperBitmap(string path, long generation, CancellationToken cancellationToken)
		{
			Avalonia.Media.Imaging.Bitmap? bitmap = null;
			WallpaperBackdropSource? backdropSource = null;
			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				byte[] file;
				// A blank or nonexistent path falls back to the bundled default wallpaper.
				if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
				{
					file = File.ReadAllBytes(path);
				}
				else
				{
					using var stream = AssetLoader.Open(new Uri("avares://MultiGitGui/Assets/Wallpapers/default.png"));
					using var memory = new MemoryStream();
					stream.CopyTo(memory);
					file = memory.ToArray();
				}

				cancellationToken.ThrowIfCancellationRequested();
				using (var memory = new MemoryStream(file, writable: false))
				{
					bitmap = new Avalonia.Media.Imaging.Bitmap(memory);
				}

				using (var memory = new MemoryStream(file, writable: false))
				{
					backdropSource = WallpaperBackdrop.Decode(memory);
				}
			}
			catch (OperationCanceledException)
			{
				// Cancellation frees whatever was built so far and posts nothing to the UI thread.
				bitmap?.Dispose();
				backdropSource?.Dispose();
				return;
			}
			catch
			{
				// Any other failure, such as an unreadable or invalid image, retries with the
				// default wallpaper.
				try
				{
					cancellationToken.ThrowIfCancellationRequested();
					using var stream = AssetLoader.Open(new Uri("avares://MultiGitGui/Assets/Wallpapers/default.png"));
					using var memory = new MemoryStream();
					stream.CopyTo(memory);
					var file = memory.ToArray();
					using (var decodeMemory = new MemoryStream(file, writable: false))
					{
						bitmap = new Avalonia.Media.Imaging.Bitmap(decodeMemory);
					}

					using (var decodeMemory = new MemoryStream(file, writable: false))
					{
						backdropSource = WallpaperBackdrop.Decode(decodeMemory);
					}
				}
				catch (OperationCanceledException)
				{
					bitmap?.Dispose();
					backdropSource?.Dispose();
					return;
				}
				catch
				{
					// If the default also fails, both results stay null, and applying them hides
					// the image and clears the backdrop.
					bitmap?.Dispose();
					backdropSource?.Dispose();
					bitmap = null;
					backdropSource = null;
				}
			}

			// The results are copied into locals so the posted lambda captures the final values.
			var decodedBitmap = bitmap;
			var decodedBackdropSource = backdropSource;
			Dispatcher.UIThread.Post(() =>
			{
				// A newer ApplyWallpaper call or a closed window makes this result stale, so it is
				// disposed instead of shown.
				if (!_wallpaperGate.IsCurrent(generation) || _closed)
				{
					decodedBitmap?.Dispose();
					decodedBackdropSource?.Dispose();
					return;
				}
				ApplyDecodedWallpaper(decodedBitmap, decodedBackdropSource);
			});
		}

		/// <summary>
		/// The old bitmap is disposed only after the image has switched to the new one. It is also
		/// skipped when it is the same instance, so the bitmap on screen is never freed.
		/// </summary>
		private void ApplyDecodedWallpaper(
			Avalonia.Media.Imaging.Bitmap? bitmap,
			WallpaperBackdropSource? wallpaperSource)
		{
			var previousBitmap = _wallpaperBitmap;
			_wallpaperBitmap = bitmap;
			if (wallpaperSource is not null)
			{
				WallpaperBackdrop.Install(wallpaperSource);
			}
			else
			{
				WallpaperBackdrop.Clear();
			}

			SetWallpaperVisuals(bitmap);

			if (previousBitmap != bitmap)
			{
				previousBitmap?.Dispose();
			}
		}

		/// <summary>
		/// Backdrops and the frame clip are refreshed because they depend on the wallpaper
		/// underneath.
		/// </summary>
		private void SetWallpaperVisuals(Avalonia.Media.Imaging.Bitmap? bitmap)
		{
			WallpaperImage.Source = bitmap;
			WallpaperImage.IsVisible = bitmap is not null;
			WindowFrame.Background = Brushes.Transparent;
			RequestWindowFrameClip();
			RefreshAllBackdrops();
		}

		/// <summary>
		/// Drops any drag offset and user-chosen sheet size, so the next constraint pass uses the
		/// defaults.
		/// </summary>
		public void ResetDialogPlacement()
		{
			_dialogOffset.X = 0;
			_dialogOffset.Y = 0;
			_dialogDragStart = null;
			_sheetWidth = null;
			_sheetHeight = null;
			_sheetResizeEdge = DialogResizeEdge.None;
			ConstrainDialogChrome();
			// Workbench and commit-details sizes come from the window bounds, so a second pass
			// runs at Loaded priority, after layout has settled.
			if (DialogHost.DialogContent is RebaseWorkbenchViewModel or CommitDetailsDialogViewModel)
			{
				Dispatcher.UIThread.Post(ConstrainDialogChrome, DispatcherPriority.Loaded);
			}
		}

		/// <summary>
		/// The start state (opacity 0, scale 0.96) is set with transitions detached so it applies
		/// instantly. The final state is then set at Loaded priority with transitions attached, so
		/// only the move to 1 is animated.
		/// </summary>
		public void AnimateDialogIn()
		{
			if (_reduceMotion)
			{
				DetachDialogTransitions();
				DialogBackdrop.Opacity = 1;
				DialogChrome.Opacity = 1;
				_dialogScale.ScaleX = _dialogScale.ScaleY = 1;
				return;
			}

			DetachDialogTransitions();
			DialogBackdrop.Opacity = 0;
			DialogChrome.Opacity = 0;
			_dialogScale.ScaleX = _dialogScale.ScaleY = 0.96;
			Dispatcher.UIThread.Post(() =>
			{
				AttachDialogTransitions();
				DialogBackdrop.Opacity = 1;
				DialogChrome.Opacity = 1;
				_dialogScale.ScaleX = _dialogScale.ScaleY = 1;
			}, DispatcherPriority.Loaded);
		}

		/// <summary>
		/// Sets the hidden state with transitions attached and waits 200 ms, which covers the
		/// longest transition of 180 ms. With reduced motion it returns at once and leaves the
		/// values unchanged.
		/// </summary>
		public async Task AnimateDialogOutAsync()
		{
			if (_reduceMotion)
			{
				return;
			}

			AttachDialogTransitions();
			DialogBackdrop.Opacity = 0;
			DialogChrome.Opacity = 0;
			_dialogScale.ScaleX = _dialogScale.ScaleY = 0.96;
			await Task.Delay(200);
		}

		public void ResetDialogAnimationState()
		{
			DetachDialogTransitions();
			DialogBackdrop.Opacity = 1;
			DialogChrome.Opacity = 1;
			_dialogScale.ScaleX = _dialogScale.ScaleY = 1;
		}

		/// <summary>
		/// The backdrop fades over 160 ms, while the chrome opacity and both scale axes use 180 ms,
		/// all with cubic ease-out.
		/// </summary>
		private void AttachDialogTransitions()
		{
			DialogBackdrop.Transitions = CreateOpacityTransitions(160);
			DialogChrome.Transitions = CreateOpacityTransitions(180);
			_dialogScale.Transitions = new Avalonia.Animation.Transitions
			{
				new Avalonia.Animation.DoubleTransition
				{
					Property = ScaleTransform.ScaleXProperty,
					Duration = TimeSpan.FromMilliseconds(180),
					Easing = new Avalonia.Animation.Easings.CubicEaseOut()
				},
				new Avalonia.Animation.DoubleTransition
				{
					Property = ScaleTransform.ScaleYProperty,
					Duration = TimeSpan.FromMilliseconds(180),
					Easing = new Avalonia.Animation.Easings.CubicEaseOut()
				}
			};
		}

		private void DetachDialogTransitions()
		{
			DialogBackdrop.Transitions = null;
			DialogChrome.Transitions = null;
			_dialogScale.Transitions = null;
		}

		/// <summary>
		/// Builds a new Transitions collection on every call, so each control gets its own
		/// instance.
		/// </summary>
		private static Avalonia.Animation.Transitions CreateOpacityTransitions(int milliseconds)
		{
			return new Avalonia.Animation.Transitions
			{
				new Avalonia.Animation.DoubleTransition
				{
					Property = OpacityProperty,
					Duration = TimeSpan.FromMilliseconds(milliseconds),
					Easing = new Avalonia.Animation.Easings.CubicEaseOut()
				}
			};
		}

		/// <summary>
		/// Existing transitions are removed first so that setting opacity to 0 takes effect without
		/// animating.
		/// </summary>
		private void FadeIn(Control? control)
		{
			if (control is null)
			{
				return;
			}

			control.Transitions = null;
			if (_reduceMotion)
			{
				control.Opacity = 1;
				return;
			}
			control.Opacity = 0;
			Dispatcher.UIThread.Post(() =>
			{
				control.Transitions = CreateOpacityTransitions(150);
				control.Opacity = 1;
			}, DispatcherPriority.Loaded);
		}

		/// <summary>
		/// The force flag is set and the tray icon hidden before Close runs.
		/// </summary>
		public void ForceClose()
		{
			_forceClose = true;
			_tray?.Hide();
			Close();
		}

		internal bool IsHiddenInTray => _hiddenInTray;
		internal bool IsClosed => _closed;

		/// <summary>
		/// Undoes HideToTray. A minimized window returns to Normal, while a maximized one keeps its
		/// state, and the native shape is applied immediately because hiding cleared the cached
		/// shape and its timers.
		/// </summary>
		public void RestoreFromTray()
		{
			_hiddenInTray = false;
			if (DataContext is MainWindowViewModel model)
			{
				model.GerritHelper?.SetHiddenInTray(false);
			}
			ShowInTaskbar = true;
			Show();
			WindowState = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState;
			Activate();
			RequestWindowFrameClip();
			RequestNativeWindowShape(immediate: true);
		}

		/// <summary>
		/// When there is no tray, or it is still unavailable after Show, the window closes entirely
		/// instead of hiding with no way to bring it back.
		/// </summary>
		private void HideToTray()
		{
			if (_tray is null)
			{
				ForceClose();
				return;
			}
			_tray.Show();
			if (!_tray.IsAvailable)
			{
				ForceClose();
				return;
			}

			// Placement is saved before the window hides.
			PersistPlacement();
			_hiddenInTray = true;
			if (DataContext is MainWindowViewModel model)
			{
				model.GerritHelper?.SetHiddenInTray(true);
			}
			// Stop pending clip and native shape updates while the window is hidden.
			_clipUpdate?.Dispose();
			_clipUpdate = null;
			// Clearing the dirty flag and the cached shape key forces a fresh region the next time
			// the window is shown.
			CancelNativeShapeTimers();
			_nativeShapeDirty = false;
			_lastNativeShape = null;
			ShowInTaskbar = false;
			Hide();
		}

		/// <summary>
		/// Saves width, height and whether the window is maximized. Nothing happens without a
		/// MainWindowViewModel.
		/// </summary>
		private void PersistPlacement()
		{
			if (DataContext is MainWindowViewModel model)
			{
				model.PersistWindowPlacement(Width, Height, WindowState == WindowState.Maximized);
			}
		}

		/// <summary>
		/// Fits the window to the screen first, so the dialog constraints, clip and native shape
		/// that follow use the final bounds.
		/// </summary>
		private void OnOpened(object? sender, EventArgs e)
		{
			WindowScreenFit.EnsureFits(this);
			ConstrainDialogChrome();
			UpdateCaptionButtonCornerRadius();
			ApplyMacWindowChrome();
			UpdateWindowFrameClip();
			RequestWindowFrameClip();
			RequestNativeWindowShape(immediate: true);
			WireSplitterPersistence();
		}

		/// <summary>
		/// handledEventsToo makes sure the release is seen even when the splitter itself marks the
		/// pointer event handled.
		/// </summary>
		private void WireSplitterPersistence()
		{
			SidebarSplitter.AddHandler(PointerReleasedEvent, OnSidebarSplitterPointerReleased, handledEventsToo: true);
			OutputSplitter.AddHandler(PointerReleasedEvent, OnOutputSplitterPointerReleased, handledEventsToo: true);
		}

		/// <summary>
		/// The sidebar splitter works horizontally on column 1 and needs at least 2 column
		/// definitions.
		/// </summary>
		private void OnSidebarSplitterPointerReleased(object? sender, PointerReleasedEventArgs e)
		{
			SplitterPersistence.OnSplitterReleased(
				SidebarSplitter,
				DataContext as MainWindowViewModel,
				horizontal: true,
				paneIndex: 1,
				minDefinitions: 2,
				canResize: model => model.CanResizeSidebar,
				persist: (model, width) => model.PersistSidebarWidth(width),
				apply: ApplySidebarColumns);
		}

		/// <summary>
		/// The output splitter works vertically on row 2 and needs at least 3 row definitions.
		/// </summary>
		private void OnOutputSplitterPointerReleased(object? sender, PointerReleasedEventArgs e)
		{
			SplitterPersistence.OnSplitterReleased(
				OutputSplitter,
				DataContext as MainWindowViewModel,
				horizontal: false,
				paneIndex: 2,
				minDefinitions: 3,
				canResize: model => model.CanResizeOutputPanel,
				persist: (model, height) => model.PersistOutputPanelHeight(height),
				apply: ApplyOutputDockRows);
		}

		/// <summary>
		/// Reports the new available height to the model, then syncs the stored output panel height
		/// from the row's actual size.
		/// </summary>
		private void OnOutputDockGridSizeChanged(object? sender, SizeChangedEventArgs e)
		{
			SplitterPersistence.OnHostSizeChanged(
				DataContext as MainWindowViewModel,
				e.NewSize.Height,
				OutputDockGrid,
				horizontal: false,
				paneIndex: 2,
				updateAvailable: (model, height) => model.UpdateOutputPanelAvailableHeight(height),
				syncFromActual: (model, actual) => model.SyncOutputPanelHeightFromActual(actual));
		}

		/// <summary>
		/// Does the same as the output dock handler, but for the sidebar, using the grid's width
		/// and column 1.
		/// </summary>
		private void OnShellContentGridSizeChanged(object? sender, SizeChangedEventArgs e)
		{
			SplitterPersistence.OnHostSizeChanged(
				DataContext as MainWindowViewModel,
				e.NewSize.Width,
				ShellContentGrid,
				horizontal: true,
				paneIndex: 1,
				updateAvailable: (model, width) => model.UpdateSidebarAvailableWidth(width),
				syncFromActual: (model, actual) => model.SyncSidebarWidthFromActual(actual));
		}

		/// <summary>
		/// Writes all four column widths from the model, with _applyingSidebarColumns passed by
		/// reference into TryApply around the writes.
		/// </summary>
		private void ApplySidebarColumns(MainWindowViewModel model)
		{
			SplitterPersistence.TryApply(
				ShellContentGrid,
				horizontal: true,
				minDefinitions: 4,
				ref _applyingSidebarColumns,
				() =>
				{
					ShellContentGrid.ColumnDefinitions[0].Width = model.SidebarRailColumnWidth;
					ShellContentGrid.ColumnDefinitions[1].Width = model.SidebarPanelColumnWidth;
					ShellContentGrid.ColumnDefinitions[2].Width = model.SidebarSplitterColumnWidth;
					ShellContentGrid.ColumnDefinitions[3].Width = model.MainContentColumnWidth;
				});
		}

		/// <summary>
		/// Only rows 0 and 2 are written, and row 1 keeps whatever height it already has.
		/// </summary>
		private void ApplyOutputDockRows(MainWindowViewModel model)
		{
			SplitterPersistence.TryApply(
				OutputDockGrid,
				horizontal: false,
				minDefinitions: 3,
				ref _applyingOutputDockRows,
				() =>
				{
					OutputDockGrid.RowDefinitions[0].Height = model.MainContentRowHeight;
					OutputDockGrid.RowDefinitions[2].Height = model.OutputPanelRowHeight;
				});
		}

		/// <summary>
		/// Live resizes use the throttled shape path rather than the immediate one.
		/// </summary>
		private void OnResized(object? sender, WindowResizedEventArgs e)
		{
			ConstrainDialogChrome();
			RequestWindowFrameClip();
			RequestNativeWindowShape();
		}

		/// <summary>
		/// Skipped while the window is closed or hidden in the tray. The dirty flag records that a
		/// shape update is still owed.
		/// </summary>
		private void RequestNativeWindowShape(bool immediate = false)
		{
			if (_closed || _hiddenInTray)
			{
				return;
			}

			_nativeShapeDirty = true;
			if (immediate)
			{
				CancelNativeShapeTimers();
				// The immediate path cancels pending timers and leaves the flag dirty if the apply
				// failed.
				_nativeShapeDirty = !ApplyNativeWindowShape();
				return;
			}

			// Leading-and-trailing throttle. A native live resize can emit many
			// size events per second; applying the expensive native shape on
			// every event makes the border lag the visible window frame.
			if (_nativeShapeThrottle is null)
			{
				// The leading timer is created only when none is pending. For size events at 0, 10
				// and 20 ms it fires at 33 ms, while the trailing timer, restarted on every event,
				// fires at 95 ms.
				_nativeShapeThrottle = DispatcherTimer.RunOnce(() =>
				{
					_nativeShapeThrottle = null;
					if (_closed || _hiddenInTray || !_nativeShapeDirty)
					{
						return;
					}
					_nativeShapeDirty = !ApplyNativeWindowShape();
				}, TimeSpan.FromMilliseconds(33), DispatcherPriority.Render);
			}

			_nativeShapeTrailing?.Dispose();
			_nativeShapeTrailing = DispatcherTimer.RunOnce(() =>
			{
				_nativeShapeTrailing = null;
				if (_closed || _hiddenInTray || !_nativeShapeDirty)
				{
					return;
				}
				_nativeShapeDirty = !ApplyNativeWindowShape();
			}, TimeSpan.FromMilliseconds(75), DispatcherPriority.Render);
		}

		private void CancelNativeShapeTimers()
		{
			_nativeShapeThrottle?.Dispose();
			_nativeShapeThrottle = null;
			_nativeShapeTrailing?.Dispose();
			_nativeShapeTrailing = null;
		}

		/// <summary>
		/// Returns true when the shape is current or there is nothing to do, and false when a later
		/// pass should retry. Callers keep the dirty flag set on false.
		/// </summary>
		private bool ApplyNativeWindowShape()
		{
			if (OperatingSystem.IsMacOS())
			{
				// If Avalonia's AppKit view isn't realized yet (very early resize),
				// stay dirty so a follow-up pass can finish the installation.
				return MacWindowChrome.TryApply(this);
			}
			// Other platforms have no native shape here, so they report success.
			if (!OperatingSystem.IsWindows())
			{
				return true;
			}
			// Returns false while the native handle does not exist yet, so a later pass retries.
			if (TryGetPlatformHandle() is not { } handle || handle.Handle == IntPtr.Zero)
			{
				return false;
			}

			var hwnd = handle.Handle;
			// Maximized and full-screen windows get no region, because passing IntPtr.Zero
			// restores the full rectangle. The key uses zeros for size, dpi and radius.
			if (WindowState is WindowState.Maximized or WindowState.FullScreen)
			{
				var restoreKey = new NativeShapeKey(hwnd, WindowState, 0, 0, 0, new CornerRadius(0));
				if (_lastNativeShape == restoreKey)
				{
					return true;
				}

				// SetWindowRgn returns nonzero on success.
				if (SetWindowRgn(hwnd, IntPtr.Zero, true) != 0)
				{
					_lastNativeShape = restoreKey;
					return true;
				}

				return false;
			}

			if (!GetClientRect(hwnd, out var rect))
			{
				return false;
			}

			var width = rect.Right - rect.Left;
			var height = rect.Bottom - rect.Top;
			if (width <= 0 || height <= 0)
			{
				return false;
			}

			var dpi = GetDpiForWindow(hwnd);
			// The scale is relative to 96 dpi, so 144 dpi gives 1.5, and a dpi of 0 is treated as
			// 1.0.
			var scale = dpi == 0 ? 1.0 : dpi / 96.0;
			var radius = GetWindowCornerRadius();
			var key = new NativeShapeKey(hwnd, WindowState, width, height, dpi, radius);
			// The key combines handle, state, pixel size, dpi and radius, so an unchanged window
			// skips rebuilding the region.
			if (_lastNativeShape == key)
			{
				return true;
			}

			// Build the native region from the continuous-corner contour,
			// sampled finely and passed to Win32 as a polygon.
			var points = ContinuousCornerGeometry
				.CreateNativeRegionPoints(
					new Size(width, height),
					radius,
					scale,
					safetyPixels: 1.5,
					tolerance: 0.65)
				.Select(point => new NativePoint((int)Math.Round(point.X), (int)Math.Round(point.Y)))
				.ToArray();
			// A polygon region needs at least three points.
			if (points.Length < 3)
			{
				return false;
			}

			var region = CreatePolygonRgn(points, points.Length, 1);
			if (region == IntPtr.Zero)
			{
				return false;
			}

			// After a successful SetWindowRgn the system owns the region, so it is deleted here
			// only when the call fails.
			if (SetWindowRgn(hwnd, region, true) == 0)
			{
				DeleteObject(region);
				return false;
			}

			_lastNativeShape = key;
			return true;
		}

		/// <summary>
		/// Chooses the dialog card's size by content type, then clamps the drag offset to the new
		/// size.
		/// </summary>
		internal void ConstrainDialogChrome()
		{
			if (DialogHost.DialogContent is RebaseWorkbenchViewModel)
			{
				DialogChrome.Classes.Set("workbench", true);
				// The card grows with the window so long commit lists and file
				// histories get more space, while still leaving the parent window visible.
				var (targetWidth, targetHeight) = GetWorkbenchDialogChromeSize();
				SetLockedDialogChromeSize(targetWidth, targetHeight);
				HookWorkbenchDialogLayout();
				DialogResizeHandles.IsVisible = false;
			}
			else if (DialogHost.DialogContent is CommitDetailsDialogViewModel)
			{
				DialogChrome.Classes.Set("workbench", false);
				UnhookWorkbenchDialogLayout();
				var (targetWidth, targetHeight) = GetResizableSheetSize();
				SetLockedDialogChromeSize(targetWidth, targetHeight);
				DialogResizeHandles.IsVisible = true;
			}
			else
			{
				DialogChrome.Classes.Set("workbench", false);
				UnhookWorkbenchDialogLayout();
				// For a 1000 by 800 window, MaxWidth is min(920, 968) = 920 and MaxHeight is
				// min(700, 768) = 700. For the Gerrit review dialog, MaxHeight is min(max(240,
				// 680), 768) = 680.
				var availableHeight = Math.Max(240, Bounds.Height - 32);
				DialogChrome.ClearValue(WidthProperty);
				DialogChrome.ClearValue(HeightProperty);
				DialogChrome.ClearValue(MinWidthProperty);
				DialogChrome.ClearValue(MinHeightProperty);
				DialogChrome.MaxWidth = Math.Min(920, Math.Max(320, Bounds.Width - 32));
				DialogChrome.MaxHeight = DialogHost.DialogContent is GerritReviewDialogViewModel
					? Math.Min(Math.Max(240, Bounds.Height * 0.85), availableHeight)
					: Math.Min(700, availableHeight);
				DialogResizeHandles.IsVisible = false;
			}

			ClampDialogOffset();
		}

		/// <summary>
		/// At a width of 1600 this gives min(1100, 1360) = 1100. At a width of 800 the floor gives
		/// 720, even though 85% would be 680.
		/// </summary>
		private (double Width, double Height) GetWorkbenchDialogChromeSize()
		{
			var availableHeight = Math.Max(240, Bounds.Height - 32);
			var width = Math.Min(1100, Math.Max(720, Bounds.Width * 0.85));
			var height = Math.Min(Math.Max(240, Bounds.Height * 0.85), availableHeight);
			return (width, height);
		}

		/// <summary>
		/// Sizes the user chose by resizing win over the defaults, and both results are clamped to
		/// the sheet limits.
		/// </summary>
		private (double Width, double Height) GetResizableSheetSize()
		{
			var limits = GetResizableSheetLimits();
			var width = _sheetWidth ?? ResizableSheetDefaultWidth;
			var height = _sheetHeight ?? Bounds.Height * ResizableSheetHeightFraction;
			return (
				Math.Clamp(width, limits.MinWidth, limits.MaxWidth),
				Math.Clamp(height, limits.MinHeight, limits.MaxHeight));
		}

		// Cap the sheet at the parent bounds so the window stays visible around it.
		private (double MinWidth, double MinHeight, double MaxWidth, double MaxHeight) GetResizableSheetLimits()
		{
			// For a 400 by 300 window, maxWidth is 368 and MinWidth is min(480, 368) = 368, while
			// maxHeight and MinHeight are both 268. The sheet therefore cannot be resized at that
			// window size.
			var maxWidth = Math.Max(360, Bounds.Width - 32);
			var maxHeight = Math.Max(260, Bounds.Height - 32);
			return (
				MinWidth: Math.Min(480, maxWidth),
				MinHeight: Math.Min(320, maxHeight),
				MaxWidth: maxWidth,
				MaxHeight: maxHeight);
		}
	}
}

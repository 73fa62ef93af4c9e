using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Sellavia.Core.Ultra;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Sellavia.Core;
using Sellavia.Core.Files;
using Sellavia.Core.Remote;
using Sellavia.Core.Search;

namespace Sellavia.App;

/// <summary>
/// The search box: applications, folders, files and matches found inside files,
/// narrowed by a scope and refined by smart search when it is on.
/// </summary>
public partial class SearchWindow : Window
{
	// History for an empty box.
	private const int RecentShown = 6;

	private const int SearchHistoryDepth = 20;
	private static SearchEngine Engine => App.Instance.Engine;
	private static FileIndex FileIndex => App.Instance.Files;
	private static readonly TimeSpan PauseBeforeRefine = TimeSpan.FromMilliseconds(350);
	private readonly DispatcherTimer _pause;
	private CancellationTokenSource? _refine, _fileSearch;
	private readonly ObservableCollection<ResultSection> _sections = [];
	/// <summary>
	/// (-1, -1) means nothing is selected.
	/// </summary>
	private (int Section, int Row) _cursor = (-1, -1);
	private Scope _scope;
	private bool _userNavigated;
	private bool _refining, _offline, _rateLimited, _refineDue;
	private static string? _keyProblem;
	private List<SearchResult> _apps = [];
	private List<FileHit> _folders = []; // what is shown: the local folders merged with the smart ones
	private List<FileHit> _localFolders = []; // from the local scan
	private List<FileHit> _jevFolders = []; // from smart search
	private List<ContentHit> _content = [];
	private List<FileHit> _files = [];
	private int _visibilityVersion;
	private Task _localSearch = Task.CompletedTask; // the folder, file and content search of the last query
	private Point _lastMouse;

	public SearchWindow()
	{
		InitializeComponent();
		Sections.ItemsSource = _sections;
		_pause = new DispatcherTimer { Interval = PauseBeforeRefine };
		// Stopping first makes each pause trigger one refine. The refine reranks this query's local
		// matches, so while they are still being searched the pause runs another round.
		_pause.Tick += async (_, _) => { if (!_localSearch.IsCompleted) return; _pause.Stop(); await RefineAsync(Query.Text); };
		Deactivated += (_, _) => HideSearch();
		PreviewKeyDown += OnKey;
		App.Instance.StateChanged += UpdateStatus;
		Search();
		UpdateStatus();
	}

	public void ShowSearch()
	{
		// A newer version cancels the hide scheduled by an earlier fade-out.
		_visibilityVersion++;
		PlaceWindow();
		if (Query.Text.Length == 0)
		{
			Search(); // the recent searches can have changed since the last time the window was open
		}
		else if (_refineDue)
		{
			_pause.Start();
		}

		_refineDue = false;

		Show(); Activate();
		Motion.In(Surface, 6, 0.985);
		Query.Focus(); Query.SelectAll();
	}

	public void HideSearch()
	{
		// Cancelled even when already hidden, so no refine outlives the window; one still in its
		// pause starts again when the window is shown.
		_refine?.Cancel();
		if (_pause.IsEnabled) { _pause.Stop(); _refineDue = true; }
		if (!IsVisible)
		{
			return;
		}

		// Both showing and hiding bump this counter, so a fade-out that ends after the window was
		// shown again sees a newer value and leaves it visible.
		int version = ++_visibilityVersion;

		// Show again before the leave is over and nothing is left to hide.
		Motion.Out(Surface, () => { if (version == _visibilityVersion) Hide(); }, 0.985);
	}

	// Open where the user last left it.
	private void PlaceWindow()
	{
		var settings = App.Instance.Settings;

		// A remembered spot counts only while its top middle is still on some screen;
		// otherwise the window opens centred near the top of the work area.
		// Each screen's bounds in the window's units; the desktop's bounding box has gaps where
		// screens differ in size.
		double scale = SystemParameters.VirtualScreenWidth / System.Windows.Forms.SystemInformation.VirtualScreen.Width;
		var screens = System.Windows.Forms.Screen.AllScreens.Select(s => new Rect(s.Bounds.X * scale, s.Bounds.Y * scale, s.Bounds.Width * scale, s.Bounds.Height * scale));
		// The top middle is checked 60 units below the top edge, so a spot with only a sliver on a
		// screen is not reused.
		if (settings.SearchLeft is double left && settings.SearchTop is double top && screens.Any(s => s.Contains(new Point(left + Width / 2, top + 60))))
		{
			Left = left; Top = top;
			FitHeight();
		}
		else
		{
			var screen = SystemParameters.WorkArea;
			Left = screen.Left + (screen.Width - Width) / 2;
			// 16% down the work area: 172.8 on a 1080-high one.
			Top = screen.Top + screen.Height * 0.16;
			FitHeight();
		}
	}

	// Keep the window above the bottom of the screens.
	private void FitHeight()
	{
		double floor = SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;
		// A window whose top is 900 on a 1080-high desktop gets 180, raised to the minimum of 320.
		Height = Math.Clamp(floor - Top, 320, 860);

		// The results box follows the window's height.
		Results.MaxHeight = Math.Clamp(Height - 240, 120, 620);
	}

	private void Surface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		DragMove();
		// DragMove returns only when the button is released, so the position saved is where the
		// window was dropped.
		App.Instance.RememberSearchPosition(Left, Top);
		Query.Focus();
	}

	private void Query_TextChanged(object sender, TextChangedEventArgs e)
	{
		_refine?.Cancel();
		// A new query starts with no offline or rate-limit notice; the key problem is kept because
		// it is static and only ClearKeyProblem resets it.
		_pause.Stop(); _offline = false; _rateLimited = false;
		_userNavigated = false;

		Search();
		UpdateStatus();
	}

	private void Scope_Checked(object sender, RoutedEventArgs e)
	{
		_scope = ReferenceEquals(sender, ScopeApps) ? Scope.Apps
			   : ReferenceEquals(sender, ScopeFolders) ? Scope.Folders
			   : ReferenceEquals(sender, ScopeFiles) ? Scope.Files
			   : Scope.All;
		// The first scope button is checked while the XAML is still loading, when the other
		// buttons can still be null; ReferenceEquals then fails for each and the scope is All.
		if (!IsLoaded)
		{
			return;
		}

		_userNavigated = false;
		Compose();
		Query.Focus();
	}

	private void Search()
	{
		string query = Query.Text;
		_fileSearch?.Cancel(); // a new keystroke makes the last folder search unwanted
		if (query.Length == 0)
		{
			_apps = []; _folders = []; _localFolders = []; _jevFolders = [];
			_files = [];
			_content = [];
			Compose();
			return;
		}

		_apps = Engine.Local(query);
		// Smart folders from an earlier query must not be merged into this one's local folders.
		_jevFolders = [];

		// Ask the AI only when it can still change the answer.
		if (Engine.NeedsRemote(query, _apps) || App.Instance.SmartFoldersOn || App.Instance.UltraRefineOn)
		{
			_pause.Start();
		}

		Compose();  // the local matches are already here, before the third of a second below

		// The index is read once here, so the folder and file searches below see the same entries.
		var cts = _fileSearch = new CancellationTokenSource();
		var snapshot = FileIndex.Entries;
		var service = App.Instance.Ultra;
		_localSearch = Task.Run(() =>
			{
				var folders = FileMatcher.Search(snapshot, query, true, 12);

				// The same snapshot as the folders.
				var files = FileMatcher.Search(snapshot, query, false, 12);

				// Content search needs at least three characters after trimming, so "ab " searches
				// names only.
				var content = query.Trim().Length >= 3 ? service.Search(query) : new List<ContentHit>();
				return (folders, files, content);
			}, cts.Token)
			.ContinueWith(t =>
			{
				// A result is dropped if a newer keystroke cancelled it, if it failed or was
				// cancelled, or if the box no longer holds the query it was made for.
				if (cts.IsCancellationRequested || t.Status != TaskStatus.RanToCompletion || query != Query.Text)
				{
					return;
				}

				(_localFolders, _files, _content) = t.Result;
				_folders = FolderSummaries.Merge(_localFolders, _jevFolders);
				// Compose always moves the highlight back to the first row, so late file results
				// are held back once the user has moved it.
				if (!_userNavigated)
				{
					Compose();
				}
			}, TaskScheduler.FromCurrentSynchronizationContext());
	}

	// Pressing up or down while ranks are still arriving is welcome, so never yank the results away.
	private async Task RefineAsync(string query)
	{
		bool wantsApps = Engine.NeedsRemote(query, _apps);
		bool wantsFolders = WantsSmartFolders(query);
		bool wantsContent = WantsSmartContent(query);
		if (!wantsApps && !wantsFolders && !wantsContent)
		{
			return;
		}

		_refine = new CancellationTokenSource();
		var ct = _refine.Token;
		_refining = true; UpdateStatus();

		try
		{
			// The three calls ask different questions and wait on the network apiece, so they go out together.
			await Task.WhenAll(
				Track<List<SearchResult>>(wantsApps ? Engine.RefineAsync(query, ct) : null, r => _apps = r),
				Track<List<FileHit>>(wantsFolders ? App.Instance.RefineFoldersAsync(query, ct) : null, r =>
					{
						_jevFolders = r;
						_folders = FolderSummaries.Merge(_localFolders, _jevFolders);
					}),
				Track<List<ContentHit>>(wantsContent ? App.Instance.RefineContentAsync(query, _content, ct) : null, r => _content = r));
		}
		finally
		{
			// A refine cancelled by a newer one leaves the flag to it.
			if (ct == _refine?.Token) { _refining = false; UpdateStatus(); }
		}

		// Keep the shown matches while a call is out, and say so if the remote could not be reached.
		async Task Track<T>(Task<T>? task, Action<T> apply)
		{
			if (task is null) return;
			try
			{
				var result = await task;
				// An answer for an older query or after cancellation is dropped, so it cannot
				// overwrite the results for what is typed now.
				if (!ct.IsCancellationRequested && query == Query.Text)
				{
					apply(result);
					if (!_userNavigated)
					{
						Compose();
					}
				}
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
			catch (JevRateLimitedException)
			{
				if (query != Query.Text) return;
				_rateLimited = true;
				UpdateStatus();
			}
			catch (JevKeyException) { _keyProblem = "Your AI Gateway key was not accepted: check it in Settings"; UpdateStatus(); }
			catch (JevCreditsException) { _keyProblem = "Your AI Gateway credits are used up: matching on this PC"; UpdateStatus(); }
			catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or JevException or TaskCanceledException)
			{
				if (query != Query.Text) return;
				_offline = true;
				UpdateStatus();
			}
		}
	}

	// Whether telling folders apart can be left to the AI: the All or Folders scope, a query
	// of two words or more, and no local folder that already matches well.
	private bool WantsSmartFolders(string query)
	{
		bool on = App.Instance.SmartFoldersOn && _scope is Scope.All or Scope.Folders;
		// An empty local list also passes the score test. "tax papers" is two words and asks;
		// "tax" alone never does.
		return on && query.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 2 && _localFolders.FirstOrDefault() is not { Score: >= 0.9 };
	}

	// A query of two words or more, in a scope that shows "Found inside".
	private bool WantsSmartContent(string query)
	{
		bool on = App.Instance.UltraRefineOn && _scope is Scope.All or Scope.Folders or Scope.Files;
		return on && query.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 2;
	}

	private void Compose()
	{
		// Each section as it should be shown: its key, heading, rows and how many rows show before More.
		var wanted = new List<(string Key, HeaderItem Header, List<object> Rows, int Visible)>();
		if (Query.Text.Length == 0)
		{
			// The last 20 are read before the scope filter, so a narrow scope can show fewer than
			// six even when older matches exist.
			var recents = App.Instance.History.Recent(SearchHistoryDepth)
				.Where(e => _scope == Scope.All || KindOf(e.AppId) == _scope)
				.Take(RecentShown)
				.Select(e => (object)new RecentItem(e, RecentIcon(e.AppId)))
				.ToList();
			string heading = _scope switch { Scope.Apps => "Recent app searches", Scope.Folders => "Recent folder searches", Scope.Files => "Recent file searches", _ => "Recent searches" };
			if (recents.Count > 0) wanted.Add(("recent", new HeaderItem(heading, true, 0), recents, RecentShown));
		}
		else
		{
			bool all = _scope == Scope.All;

			// Three rows of each kind on everything, more when a single scope is picked.
			int visible = all ? 3 : 9;
			void Group(string title, IEnumerable<object> rows)
			{
				// OfType drops the nulls that ToItem returns for content hits whose path is gone,
				// so a group can hold fewer rows than it was given.
				var kept = rows.OfType<object>().Take(12).ToList();
				if (kept.Count > 0) wanted.Add((title, new HeaderItem(title, false, kept.Count > visible ? kept.Count : 0), kept, visible));
			}

			if (all || _scope == Scope.Apps) Group("Applications", _apps.Select(ToItem));

			if (all || _scope == Scope.Folders) Group("Folders", _folders.Select(ToItem));

			if (all || _scope == Scope.Files) Group("Files", _files.Select(ToItem));

			// "Found inside" leaves out what the groups above already show.
			var shown = _folders.Select(f => f.Entry.Path).Concat(_files.Select(f => f.Entry.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
			// && binds tighter than ||, so each scope test pairs with its own IsFolder check.
			bool FitsScope(ContentHit h) => all || _scope == Scope.Files && !h.IsFolder || _scope == Scope.Folders && h.IsFolder;

			Group("Found inside", _content
				.Where(h => !shown.Contains(h.Path) && FitsScope(h))
				.Take(12)
				.Select(ToItem));
		}

		// Match the kept sections by key, else a passing match would rebuild the list and lose the highlight.
		for (int at = 0; at < wanted.Count; at++)
		{
			var (key, header, rows, visible) = wanted[at];
			// The search starts at this position, so a section already placed earlier in this pass
			// is never taken again. Moving an existing section keeps its ListBox and its
			// highlight.
			var section = _sections.Skip(at).FirstOrDefault(x => x.Key == key);
			if (section is null) _sections.Insert(at, section = new ResultSection(key));
			else if (_sections.IndexOf(section) != at) _sections.Move(_sections.IndexOf(section), at);
			section.Header = header;
			section.VisibleRows = visible;
			section.Sync(rows);
		}

		while (_sections.Count > wanted.Count) _sections.RemoveAt(_sections.Count - 1);

		// Hide the panel when empty so the mascot takes the void, else it reserves its height as a blank strip.
		Results.Visibility = _sections.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
		SelectFirst();
		UpdateEmpty();
	}

	private static object ToItem(SearchResult r) =>
		new ResultItem(r, r.App.Entity.Name, r.App.Entity.Enrichment?.Description ?? r.App.Entity.Publisher ?? "", IconCache.Get(r.App.Entity));

	private static object ToItem(FileHit h) =>
		new FileItem(h.Entry, IconCache.ForPath(h.Entry.Path, h.Entry.IsFolder, h.Entry.Extension), null);

	private static object? ToItem(ContentHit h)
	{
		FileSystemInfo info = h.IsFolder ? new DirectoryInfo(h.Path) : new FileInfo(h.Path);
		if (!info.Exists)
		{
			return null; // already moved or deleted since it was read: a dead row is worse than a short list
		}

		// "Report.PDF" gives "pdf": no dot, lower case.
		string ext = h.IsFolder ? "" : info.Extension.TrimStart('.').ToLowerInvariant();
		var entry = new FileEntry
		{
			Path = h.Path,
			Name = info.Name,
			IsFolder = h.IsFolder,
			Modified = info.LastWriteTimeUtc,
			Extension = ext,
			Key = LocalMatcher.Normalize(Path.GetFileNameWithoutExtension(info.Name)),
		};
		return new FileItem(entry, IconCache.ForPath(h.Path, h.IsFolder, ext), h.Why);
	}

	// A recent search can name an app, a folder or a file, which is told apart by the path it was stored as.
	private static Scope KindOf(string? id) => id is null ? Scope.All
		: !id.StartsWith("path:", StringComparison.Ordinal) ? Scope.Apps
		: Directory.Exists(id[5..]) ? Scope.Folders
		: Scope.Files;

	// The icon again for a recent search that is still there, else nothing and the glyph stands.
	private static ImageSource? RecentIcon(string? id)
	{
		if (id is null)
		{
			return null;
		}

		if (id.StartsWith("path:", StringComparison.Ordinal))
		{
			string path = id[5..];
			bool folder = Directory.Exists(path);
			return !folder && !File.Exists(path) ? null : IconCache.ForPath(path, folder, Path.GetExtension(path).TrimStart('.').ToLowerInvariant());
		}

		var app = Engine.Find(id);
		return app is null ? null : IconCache.Get(app.Entity);
	}

	private void UpdateEmpty()
	{
		// The empty state shows when the list is empty, instead of the lonely status line.
		Empty.Text = Query.Text.Length == 0
			? (_scope switch
			{
				Scope.Apps => "No recent app searches. Type an app's name, or what you want to do.",
				Scope.Folders => "No recent folder searches. Type a folder's name.",
				Scope.Files => "No recent file searches. Type a file's name, or words from its folder.",
				_ => "Type an app, a folder or a file, or what you want to do, like \"edit a video\".",
			})
			: _refining || !FileIndex.Ready ? "" : "No results found.";
		// The text is blank while refining or before the index is ready, so the panel stays hidden
		// instead of claiming there are no results.
		bool show = _sections.Count == 0 && Empty.Text.Length > 0;
		// Fade in only when it was hidden, not again on every keystroke.
		if (show && EmptyPanel.Visibility != Visibility.Visible) Motion.Fade(EmptyPanel, 1.0, 120);
		EmptyPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
		if (show) EmptyMascot.LookAt(0, Query.Text.Length == 0 ? -0.4 : 0.9);
	}

	// Cleared when an enabled feature works again, so a succeeded key is not still blamed.
	public static void ClearKeyProblem() => _keyProblem = null;

	private void UpdateStatus()
	{
		var app = App.Instance;
		IndexStatus status = app.Status;
		string glyph, text;
		bool busy;

		// The first matching condition wins; the key problem shows only while smart search is on.
		if (_refining) { glyph = "Icon.LoaderCircle"; text = "Understanding your search..."; busy = true; }
		else if (_keyProblem is { } problem && app.JevOn) { text = problem; busy = false; glyph = "Icon.WifiOff"; }
		else if (_rateLimited) { glyph = "Icon.Sparkles"; text = "Smart search is resting for a moment: showing matches from this PC"; busy = false; }
		else if (_offline) { glyph = "Icon.WifiOff"; text = "Offline: showing matches from this PC"; busy = false; }
		else if (status.Running) { glyph = "Icon.RefreshCw"; text = status.Progress ?? "Indexing..."; busy = true; }
		else if (!FileIndex.Ready) { glyph = "Icon.RefreshCw"; text = "Indexing folders and files..."; busy = true; }
		else if (app.Ultra.Status is { Scanning: true, Total: > 0 } ultra) { glyph = "Icon.ScanSearch"; text = $"Ultra Search: reading {ultra.Done:N0} of {ultra.Total:N0} files"; busy = true; }
		else if (app.Settings.GatewayKey.Length == 0) { glyph = "Icon.Sparkles"; text = "Add a key in Settings for Smart search"; busy = false; }
		else if (!app.JevOn) { glyph = "Icon.WifiOff"; text = "Smart search is off: matching names only"; busy = false; }
		else
		{
			glyph = status.Progress is null ? "Icon.Sparkles" : "Icon.WifiOff"; busy = false;
			text = status.Progress ?? $"{status.Apps} apps  ·  {FileIndex.FolderCount:N0} folders  ·  {FileIndex.FileCount:N0} files";
		}

		StatusIcon.Data = (Geometry)FindResource(glyph);
		StatusIcon.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
		Status.Margin = new Thickness(busy ? 0 : 7, 0, 0, 0);
		Status.Text = text;
		// Refining and indexing both change the empty text, so it is refreshed with the status.
		UpdateEmpty(); // "indexing" vs "no results", which depends on busy
	}

	private void ClearHistory_Click(object sender, RoutedEventArgs e)
	{
		App.Instance.ClearHistory(); Compose(); Query.Focus();
	}

	// Selection across every section, so up and down flow from the last result of one to the first of the next.
	private object? SelectedItem => _cursor.Section >= 0 && _cursor.Section < _sections.Count && _cursor.Row >= 0 && _cursor.Row < _sections[_cursor.Section].Rows.Count
		? _sections[_cursor.Section].Rows[_cursor.Row]
		: null;

	private void SelectFirst()
		=> Select(_sections.Count > 0 ? (0, 0) : (-1, -1));

	// Highlight the one box and only it, or none when the cursor is outside the list.
	private void Select((int Section, int Row) cursor)
	{
		_cursor = cursor;
		for (int at = 0; at < _sections.Count; at++)
		{
			var view = _sections[at].View;
			if (view is null) continue;
			view.SelectedIndex = at == cursor.Section ? cursor.Row : -1;
			if (at == cursor.Section && cursor.Row >= 0 && cursor.Row < _sections[at].Rows.Count)
				view.ScrollIntoView(_sections[at].Rows[cursor.Row]);
		}
	}

	// Past the end of one result box moves into the next, and does not stop at the outside edges.
	private void MoveSelection(int delta)
	{
		var (section, row) = _cursor;
		// With nothing selected, the arrows do nothing.
		if (section < 0) return;
		row += delta;
		// Each pass crosses into the next or previous section. Going up from the first row or down
		// from the last row returns with the cursor unchanged.
		while (section >= 0 && section < _sections.Count && (row < 0 || row >= _sections[section].Rows.Count))
		{
			if (row < 0) { if (--section < 0) return; row = _sections[section].Rows.Count - 1; }
			else { if (++section >= _sections.Count) return; row = 0; }
		}
		Select((section, row)); _sections[section].View?.BringIntoView();
		// Results that arrive later no longer move the highlight back to the top.
		_userNavigated = true;
	}

	// A new result box registers itself once its own list has been built, and agrees with the cursor.
	private void Section_Loaded(object sender, RoutedEventArgs e)
	{
		if (sender is not ListBox { Tag: ResultSection section } list) return;
		section.View = list;
		int at = _sections.IndexOf(section);
		// The ListBox can be built after Select ran, so it takes its highlight from the cursor
		// here.
		list.SelectedIndex = at == _cursor.Section ? _cursor.Row : -1;
	}

	private void OnKey(object sender, KeyEventArgs e)
	{
		switch (e.Key)
		{
			case Key.Escape:
				// The first Escape clears the box, the second hides the window.
				if (Query.Text.Length > 0) Query.Clear(); else HideSearch();
				e.Handled = true; break;
			case Key.Down: case Key.Up:
				if (_sections.Count > 0)
				{
					MoveSelection(e.Key == Key.Down ? 1 : -1); e.Handled = true;
				}
				break;
			// Enter is left unhandled when nothing is selected.
			case Key.Enter when SelectedItem is { } item:
				bool reveal = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
				Choose(item, reveal); e.Handled = true; break;
			case Key.Tab:
				// The scopes in order, wrapping in either direction, so Tab and Shift+Tab step through them.
				var scopes = new[] { ScopeAll, ScopeApps, ScopeFolders, ScopeFiles };
				int current = Array.FindIndex(scopes, t => t.IsChecked == true);
				// Shift adds Length - 1, which steps back one. With All checked, Shift gives (0 +
				// 3) % 4 = 3, Files. If nothing is checked, current is -1 and Tab lands on All.
				int next = ((current + (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? scopes.Length - 1 : 1)) % scopes.Length + scopes.Length) % scopes.Length;
				scopes[next].IsChecked = true; Query.Focus(); e.Handled = true; break;
			case Key.OemComma when Keyboard.Modifiers == ModifierKeys.Control:
				OpenSettings(); e.Handled = true; break;
		}
	}

	// Selection follows the pointer without a click, and only where it pointed.
	private void Section_MouseMove(object sender, MouseEventArgs e)
	{
		// Re-selecting from a stationary pointer drags a keyboard pick back to the row
		// under the cursor on every render pass. Only real movement moves the selection.
		var here = e.GetPosition(this);
		// The position is measured against the window, so a move of under one unit counts as
		// still.
		if ((here - _lastMouse).Length < 1d)
		{
			return;
		}

		_lastMouse = here;

		if (sender is not ListBox { Tag: ResultSection section } list) return;
		var item = ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) as ListBoxItem;
		if (item is null) return;
		var cursor = (_sections.IndexOf(section), list.ItemContainerGenerator.IndexFromContainer(item));
		if (cursor != _cursor) Select(cursor);
		_userNavigated = true;
	}

	// A left click selects the row under the pointer and opens it; with Ctrl it is revealed instead.
	private void Section_MouseUp(object sender, MouseButtonEventArgs e)
	{
		if (e.ChangedButton != MouseButton.Left || sender is not ListBox { Tag: ResultSection section } list) return;
		if (ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) is not ListBoxItem item) return;
		Select((_sections.IndexOf(section), list.ItemContainerGenerator.IndexFromContainer(item)));
		if (SelectedItem is { } picked) Choose(picked, Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
	}

	private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings();
	private void OpenSettings()
	{
		HideSearch();
		App.Instance.ShowSettings("general");
	}

	// Reveal only makes sense on a folder or a file, which is why it needs a flag instead of being on FileItem.
	private void Choose(object item, bool reveal)
	{
		// The history entry is written before Clear, because Clear raises TextChanged and the
		// query would be empty by then.
		void Done(string id, string name) { App.Instance.History.Add(Query.Text, id, name); Query.Clear(); HideSearch(); }
		string? note = null;

		// A past search is put back in the box, not launched.
		if (item is RecentItem past)
		{
			// Setting the text raises TextChanged, which runs the search; returning here keeps the
			// pick out of the history.
			Query.Text = past.Query; Query.CaretIndex = Query.Text.Length;
			return;
		}

		// When this is a ResultItem the FileItem pattern below fails before OpenPath runs, so the
		// launcher's note survives to the status line.
		if (item is ResultItem { Result.App.Entity: var entity } && Launcher.Launch(entity, out note))
		{
			Done(entity.Id, entity.Name); return;
		}

		if (item is FileItem { Entry: var file } && Launcher.OpenPath(file.Path, file.IsFolder, reveal, out note))
		{
			Done("path:" + file.Path, file.Name); return;
		}

		StatusIcon.Data = (Geometry)FindResource("Icon.X");
		StatusIcon.Visibility = Visibility.Visible;
		Status.Margin = new Thickness(7, 0, 0, 0);
		Status.Text = note ?? "Could not open that";
	}

	private enum Scope
	{
		All,
		Apps,
		Folders,
		Files,
	}
}
